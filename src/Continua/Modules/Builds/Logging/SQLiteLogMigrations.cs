/*
 * Brings an SQLite build-log database up to the newest schema by running numbered migration steps
 * inside one transaction. A static constructor fills a sorted table of steps keyed by version once
 * per process. Upgrade opens the connection with a few retries and reads the stored version from
 * the Version table, which counts as 0 when the table is absent. It then runs every step whose key
 * follows that version in an unbroken run and writes the last applied number back. GetConnection
 * and GetDatabaseVersion feed Upgrade, and VersionTableExists guards the version read.
 */
using System;

using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Logging
{
    internal class SQLiteLogMigrations
    {
        /// <summary>
        /// Migration steps keyed by schema version; each receives the open connection and runs
        /// inside the transaction Upgrade started. Keys must be consecutive from 1, because Upgrade
        /// stops at the first missing number, and SortedList.Add throws on a duplicate key.
        /// </summary>
        static readonly System.Collections.Generic.SortedList<int, Action<SQLiteConnection>> _migrations;
        readonly ILogger _log;

        static SQLiteLogMigrations()
        {
            _migrations = new System.Collections.Generic.SortedList<int, Action<SQLiteConnection>>();
            Register();
        }

        public SQLiteLogMigrations(ILogger log)
        {
            _log = log;
        }

        public int CurrentVersion
        {
            // Highest registered key, which is 3 with the steps below; the static constructor
            // registers steps before any instance exists, so Max does not see an empty sequence.
            get { return _migrations.Keys.Max(); }
        }

        static void Register()
        {
            // Version 1 builds the whole initial schema and seeds the single Version row that
            // Upgrade's UPDATE later overwrites with the final version number.
            _migrations.Add(1, connection =>
            {
                // One command object is reused for each statement by swapping CommandText; every
                // statement runs on the same connection, so all of them share the caller's
                // transaction.
                using (var sqliteCommand = connection.CreateCommand())
                {
                    sqliteCommand.CommandText = "CREATE TABLE [Version] (SchemaVersion int NOT NULL, VersionOnCreate  int NULL)";
                    sqliteCommand.ExecuteNonQuery();

                    sqliteCommand.CommandText = "INSERT INTO [Version] VALUES (1, null)";
                    sqliteCommand.ExecuteNonQuery();

                    sqliteCommand.CommandText = @"CREATE TABLE [Stage] 
											(
												Id uniqueidentifier NOT NULL PRIMARY KEY, 
												Name nvarchar(255) NOT NULL, 
												[Order] int NOT NULL, 
												[State] int NOT NULL, 
												Started DateTime, 
												Finished DateTime,
												TimeStamp DateTime
											)";
                    sqliteCommand.ExecuteNonQuery();

                    sqliteCommand.CommandText = @"CREATE TABLE [Action] 
											(
												Id uniqueidentifier NOT NULL PRIMARY KEY, 
												StageId uniqueidentifier NOT NULL REFERENCES [Stage]([Id]) ON DELETE NO ACTION ON UPDATE NO ACTION, 
												ParentId uniqueidentifier, 
												Type nvarchar(255) NOT NULL, 
												Name nvarchar(255), 
												NameEx nvarchar(2048),
												HasChildren bit,
												TimeStamp DateTime
											)";
                    sqliteCommand.ExecuteNonQuery();

                    sqliteCommand.CommandText = @"CREATE TABLE [Execution] 
											(
												Id uniqueidentifier NOT NULL PRIMARY KEY, 
												ActionId uniqueidentifier NOT NULL REFERENCES [Action]([Id]) ON DELETE NO ACTION ON UPDATE NO ACTION, 
												Iteration int NOT NULL, 
												State int NOT NULL, 
												Result int NOT NULL, 
												Started DateTime, 
												Finished DateTime,
												HasMessages bit,
												TimeStamp DateTime,
												ParentExecutionId uniqueidentifier,
												IterationText ntext,
												Depth int NULL
											)";
                    sqliteCommand.ExecuteNonQuery();

                    sqliteCommand.CommandText = @"CREATE TABLE [Message] 
											(
												Id INTEGER PRIMARY KEY, 
												ExecutionId uniqueidentifier NOT NULL REFERENCES [Execution] ([Id]) ON DELETE NO ACTION ON UPDATE NO ACTION, 
												ParentId int, 
												Type int NOT NULL, 
												MessageType int NOT NULL, 
												Value ntext NOT NULL, 
												Timestamp datetime,
												Depth int NULL
											);";
                    sqliteCommand.ExecuteNonQuery();

                    sqliteCommand.CommandText = @"CREATE TABLE [Metric] 
											(
												Id INTEGER PRIMARY KEY, 
												StageId uniqueidentifier NOT NULL, 
												ExecutionId uniqueidentifier NOT NULL, 
												Category nvarchar(128) NOT NULL, 
												Name nvarchar(128) NOT NULL, 
												Value decimal(38, 2), 
												[Type] int NOT NULL)";
                    sqliteCommand.ExecuteNonQuery();

                    sqliteCommand.CommandText = @"CREATE INDEX Message_ExecutionId_Idx ON Message (ExecutionId)";
                    sqliteCommand.ExecuteNonQuery();

                    sqliteCommand.CommandText = "CREATE INDEX Stage_Name_Idx ON Stage (Name)";
                    sqliteCommand.ExecuteNonQuery();

                    sqliteCommand.CommandText = @"CREATE INDEX Message_Type_Idx ON Message (Type, MessageType)";
                    sqliteCommand.ExecuteNonQuery();
                }
            });

            _migrations.Add(2, connection =>
            {
                using (var sqliteCommand = connection.CreateCommand())
                {
                    sqliteCommand.CommandText = "CREATE INDEX Execution_ActionId_Idx ON Execution (ActionId)";
                    sqliteCommand.ExecuteNonQuery();
                }
            });

            _migrations.Add(3, connection =>
            {
                using (var sqliteCommand = connection.CreateCommand())
                {
                    // Adds a nullable column, so existing Execution rows stay valid and read NULL
                    // for it.
                    sqliteCommand.CommandText = @"ALTER TABLE [Execution] ADD COLUMN ActionNameEx ntext NULL";
                    sqliteCommand.ExecuteNonQuery();
                }
            });
        }

        /// <summary>
        /// On .NET Framework, catching AccessViolationException needs this attribute; without it
        /// the runtime treats that corrupted-state exception as uncatchable and the retry branch
        /// for Open would never run.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        public bool Upgrade(string connectionString)
        {
            var upgradeAttempts = 0;
            var connectionOpened = false;

            // upgradeAttempts is incremented after the compare, so the body runs at most four
            // times, with upgradeAttempts 1 to 4 inside it; the loop also ends as soon as a
            // connection has opened.
            while (!connectionOpened && upgradeAttempts++ < 4)
            {
                using (var connection = GetConnection(connectionString))
                {
                    try
                    {
                        // GetConnection returns null after an access violation; a using block
                        // accepts a null resource, so this just waits briefly and tries again.
                        if (connection == null)
                        {
                            Thread.Sleep(1);
                            _log.Debug("Log Database", "Database connection is null.");
                            continue;
                        }

                        try
                        {
                            connection.Open();
                        }
                        catch (AccessViolationException e)
                        {
                            _log.Debug("Log Database",
                                "Access violation raised when opening a Sqlite connection to the log database" +
                                ":" + e.ToDetailedString());
                            Thread.Sleep(1);
                            // Retrying
                            continue;
                        }

                        // Set before any migration work, so later failures are not treated as
                        // connection problems by the outer catch and are rethrown instead of
                        // retried.
                        connectionOpened = true;

                        var transaction = connection.BeginTransaction();
                        try
                        {
                            var currentVersion = GetDatabaseVersion(connection);
                            var newVersion = -1;

                            // Pre-incrementing starts at the version after the stored one.
                            // Example: a fresh file reads version 0, so steps 1, 2 and 3 run and
                            // the lookup of 4 fails, leaving newVersion at 3; a file at version 2
                            // runs only step 3.
                            while (_migrations.TryGetValue(++currentVersion, out var migration))
                            {
                                _log.Debug("Log Database", "Upgrading log database to version {0} using connection {1}.",
                                    currentVersion, connectionString);
                                migration.Invoke(connection);
                                newVersion = currentVersion;
                            }

                            // No step ran; returning here skips Commit, and the finally block
                            // disposes the uncommitted transaction and closes the connection,
                            // which loses nothing since nothing was written.
                            if (newVersion < 0)
                            {
                                _log.Debug("Log Database", "Log database is up to date.");
                                return true;
                            }

                            using (var sqliteCommand = connection.CreateCommand())
                            {
                                // Step 1 inserts the only Version row, so the UPDATE has no WHERE
                                // clause.
                                sqliteCommand.CommandText = "UPDATE Version SET SchemaVersion = " +
                                                            newVersion.ToString();
                                sqliteCommand.ExecuteNonQuery();
                            }

                            transaction.Commit();
                        }
                        catch (Exception ex)
                        {
                            // The migration steps and the version update are undone together, so a
                            // failure leaves the stored version matching the schema; the exception
                            // then reaches the outer catch, which rethrows it because the
                            // connection had opened.
                            transaction.Rollback();
                            _log.Error("Log Database", "Upgrade to log database failed, rolling back. " + ex);
                            throw;
                        }
                        finally
                        {
                            transaction.Dispose();
                            connection.Close();
                        }

                        // connectionOpened is now true, so this continue ends the loop and the
                        // method returns true.
                        continue;
                    }
                    catch (Exception e)
                    {
                        if (!connectionOpened)
                        {
                            // With upgradeAttempts at 1 or 2 the open is retried; on the third
                            // attempt the error is logged and rethrown, so a failure other than an
                            // access violation never reaches a fourth attempt.
                            if (upgradeAttempts < 3)
                            {
                                _log.Debug("Log Database",
                                    "An error occurred while opening a connection to the log database: {0}. Retrying...",
                                    e.ToDetailedString());
                                Thread.Sleep(1);
                                continue;
                            }
                            else
                            {
                                _log.Error("Log Database",
                                    "An error occurred on third attempt to open a connection to the log database: {0}",
                                    e.ToDetailedString());
                            }
                        }

                        throw;
                    }
                }
            }

            // False only when all four attempts got a null connection or an access violation on
            // Open.
            return connectionOpened;
        }

        [HandleProcessCorruptedStateExceptions]
        SQLiteConnection GetConnection(string connectionString)
        {
            try
            {
                // Only construction is guarded here; opening happens in Upgrade, which has its own
                // access-violation handling.
                return new SQLiteConnection(connectionString);
            }
            catch (AccessViolationException e)
            {
                _log.Debug("Log Database",
                    "Access violated raised when creating a Sqlite connection to the log database" +
                    ":" + e.ToDetailedString());
                return null;
            }
        }

        /// <summary>
        /// Returns 0 both for a database without a Version table and for an empty one, so Upgrade
        /// then runs every step from 1.
        /// </summary>
        protected int GetDatabaseVersion(SQLiteConnection connection)
        {
            if (!VersionTableExists(connection))
            {
                return 0;
            }

            using (var sqliteCommand = connection.CreateCommand())
            {
                sqliteCommand.CommandText = "SELECT SchemaVersion FROM Version";

                var result = sqliteCommand.ExecuteScalar();

                // ExecuteScalar yields null when the table has no rows, which also maps to version
                // 0.
                if (result != null)
                    return (int) result;
            }

            return 0;
        }

        static bool VersionTableExists(SQLiteConnection connection)
        {
            using (var sqliteCommand = connection.CreateCommand())
            {
                // Queries SQLite's schema catalog; ExecuteScalar returns null when no row matches,
                // so any returned row means the table exists.
                sqliteCommand.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='Version'";
                return sqliteCommand.ExecuteScalar() != null;
            }
        }
    }
}
