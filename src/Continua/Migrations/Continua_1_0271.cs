/*
 * On SQL Server, turns on snapshot isolation and READ_COMMITTED_SNAPSHOT for the database named in
 * the connection string's catalog. The database is put into single-user mode while the options are
 * set, and it is switched back to multi-user even when setting an option fails. Any error is
 * logged as a warning listing the statements to run by hand, and the migration does not fail.
 */
using FluentMigrator;
using System;
using System.Data.SqlClient;
using Continua.Shared.Logging;

namespace Continua.Migrations
{
    [Tags("SQLServer")]
    [Migration(271L, TransactionBehavior.None, "Set SQL Server database isolation level to READ_COMMITTED_SNAPSHOT")]
    public class Continua_1_0271 : Migration
    {
        public override void Up()
        {
            SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder(ConnectionString);
            // Doubling ] escapes the name for square brackets, so a catalog a]b becomes [a]]b]. A
            // missing catalog becomes an empty name.
            string initialCatalog = (sqlConnectionStringBuilder.InitialCatalog ?? string.Empty).Replace("]", "]]");
            string singleUserSql = "ALTER DATABASE [" + initialCatalog + "] SET SINGLE_USER WITH ROLLBACK IMMEDIATE";
            string allowSnapshotIsolationSql = "ALTER DATABASE [" + initialCatalog + "] SET ALLOW_SNAPSHOT_ISOLATION ON";
            string readCommittedSnapshotSql = "ALTER DATABASE [" + initialCatalog + "] SET READ_COMMITTED_SNAPSHOT ON";
            string multiUserSql = "ALTER DATABASE [" + initialCatalog + "] SET MULTI_USER";
            // The statements run here and now on the migration's connection, not queued, so the
            // finally and the catch below see them run and fail.
            Execute.WithConnection((connection, transaction) =>
            {
                // Runs one statement on the supplied connection and transaction, and disposes the
                // command afterwards.
                void Sql(string sql)
                {
                    using (var command = connection.CreateCommand())
                    {
                        command.Transaction = transaction;
                        command.CommandText = sql;
                        command.ExecuteNonQuery();
                    }
                }

                try
                {
                    // ROLLBACK IMMEDIATE rolls back other sessions' open work, so the switch to
                    // single-user does not wait on them.
                    Sql(singleUserSql);
                    try
                    {
                        Sql(allowSnapshotIsolationSql);
                        Sql(readCommittedSnapshotSql);
                    }
                    finally
                    {
                        // This sits in finally so the database is returned to multi-user even if
                        // either SET throws; that exception still reaches the catch below.
                        Sql(multiUserSql);
                    }
                }
                catch (Exception ex)
                {
                    Log.Write.Warning("Migration", "An error occurred while attempting to set the database isolation mode to READ_COMMITTED_SNAPSHOT. Details: " + ex.Message + ".\r\nThis error will be ignored, however, to avoid deadlocks we recommend that you manually run the following statements on your SQL Server database:\r\n\t" + singleUserSql + "\r\n\t" + allowSnapshotIsolationSql + "\r\n\t" + readCommittedSnapshotSql + "\r\n\t" + multiUserSql);
                }
            });
        }

        public override void Down()
        {
        }
    }
}
