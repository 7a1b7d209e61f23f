using System;
using System.Collections.Generic;
using Continua.Modules.Builds.UnitTests;
using Continua.Shared.Data;
using Continua.Shared.Data.Dapper;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using System.Data;
using System.Linq;
using System.Diagnostics;
using Dapper;
using Npgsql;
using System.Data.SqlClient;

namespace Continua.Modules.Builds.Data.Dapper
{
	/// <summary>
	/// Reads and deletes unit test rows for builds. Cleanup works per stage and build, and the
	/// legacy table check is serialised by a per-instance lock.
	/// </summary>
	public class UnitTestData : DapperData
	{
		private readonly ILogger _log;
		private readonly object _lock = new object();

		public UnitTestData(IDatabaseFactory factory, ILogger log) : base(factory)
		{
			_log = log;
		}

		/// <summary>
		/// The table name is chosen from a bool and never from caller text, so only these two table
		/// names can reach the SQL. An unknown build returns an empty list.
		/// </summary>
		public IList<PreviousUnitTestInfo> GetPreviousBuildUnitTestInfo(int buildId, bool fromLegacyTable)
		{
			using (var connector = DatabaseFactory.NewConnection())
			{
				string sql = $@"SELECT assemblyname, namespace, fixture, name, success, firstfailedbuildid, firstfailedbuildversion FROM {(fromLegacyTable ? "builds_unittest" : "builds_unittestv2")} 
										WHERE buildid = @buildid";
				return connector.Connection.Query<PreviousUnitTestInfo>(sql, new { buildid = buildId }).ToList();
			}
		}

		private void DeleteLegacyUnitTestTable()
		{
        	// Any failure, including opening the connection, is only logged at debug level. The
        	// caller carries on as if the legacy table were gone.
        	try
			{
				using (var connector = DatabaseFactory.NewConnection())
				{
					var connection = connector.Connection;
					// The three views and the table are dropped in one transaction, so a failure
					// on any step rolls back the drops already done.
					using (var tran = connection.BeginTransaction())
					{
						try
						{
							// Only PostgreSQL gets IF EXISTS and CASCADE. On SQL Server a missing
							// view throws, and the whole drop is rolled back.
							string dropViewSql = DatabaseFactory.DbType == DatabaseType.PostgreSQL ? "DROP VIEW IF EXISTS builds_unittestassemblysummary_view CASCADE" : "DROP VIEW builds_unittestassemblysummary_view";
							connection.Execute(dropViewSql, transaction: tran);
						}
						catch (Exception ex)
						{
							_log.Debug("Unit Tests", $"An error occurred while dropping legacy unit test assembly summary view: {ex.ToDetailedString()}. Rolling back and ignoring error.");
							tran.Rollback();
							return;
						}

						try
						{
							string dropViewSql = DatabaseFactory.DbType == DatabaseType.PostgreSQL ? "DROP VIEW IF EXISTS builds_unittestnamespacesummary_view CASCADE" : "DROP VIEW builds_unittestnamespacesummary_view";
							connection.Execute(dropViewSql, transaction: tran);
						}
						catch (Exception ex)
						{
							_log.Debug("Unit Tests", $"An error occurred while dropping legacy unit test namespace summary view: {ex.ToDetailedString()}. Rolling back and ignoring error.");
							tran.Rollback();
							return;
						}

						try
						{
							string dropViewSql = DatabaseFactory.DbType == DatabaseType.PostgreSQL ? "DROP VIEW IF EXISTS builds_unittestfixturesummary_view CASCADE" : "DROP VIEW builds_unittestfixturesummary_view";
							connection.Execute(dropViewSql, transaction: tran);
						}
						catch (Exception ex)
						{
							_log.Debug("Unit Tests", $"An error occurred while dropping legacy unit test fixture summary view: {ex.ToDetailedString()}. Rolling back and ignoring error.");
							tran.Rollback();
							return;
						}

						try
						{
							// The table is dropped last because the views are built on it and must
							// go first where CASCADE is not used.
							string dropTable = DatabaseFactory.DbType == DatabaseType.PostgreSQL ? "DROP TABLE IF EXISTS builds_unittest CASCADE" : "DROP TABLE builds_unittest";
							connection.Execute(dropTable, transaction: tran);
						}
						catch (Exception ex)
						{
							_log.Debug("Unit Tests", $"An error occurred while dropping legacy unit test table 'builds_unittest': {ex.ToDetailedString()}. Rolling back and ignoring error.");
							tran.Rollback();
							return;
						}

						tran.Commit();
					}
				}
			}
			catch (Exception ex)
			{
				_log.Debug("Unit Tests", $"An error occurred while dropping legacy unit test tables and views: {ex.ToDetailedString()}. Rolling back and ignoring error.");
			}
		}

		/// <summary>
		/// Checks to see if the legacy unit test table exists and contains any unit test data
		/// </summary>
		/// <returns>Can be used to determine whether to use the legacy unit test table and views in a particular query</returns>
		public bool LegacyUnitTestTableExists()
		{
			// Five minutes, because the probe of the legacy table may run against a very large
			// table.
			const int commandTimeout = 300;
			// The lock keeps concurrent callers in one instance from probing, dropping and
			// recording the deletion at the same time.
			lock (_lock)
			{
				bool result = true;
				using (var connector = DatabaseFactory.NewConnection())
				{
					var connection = connector.Connection;
					try
					{
						string sql = $"SELECT id FROM core_deletedtables WHERE name = '{"builds_unittest"}'";

						if (connection.Query(sql, null, null,true, commandTimeout).Any())
						{
							// Short-cut to avoid querying any unittest tables since we know this table no longer exists
							return false;
						}

						// A single row is enough to show the table still holds data, so at most
						// one row is read.
						sql = (DatabaseFactory.DbType == DatabaseType.PostgreSQL) ? "SELECT id FROM builds_unittest limit 1" : "SELECT TOP 1 id FROM builds_unittest";
						if (connection.Query(sql, null, null, true, commandTimeout).Any())
						{
							return true;
						}
						else
						{
							// An empty legacy table is dropped here, and the deletion is then
							// recorded below.
							DeleteLegacyUnitTestTable();
							result = false;
						}
					}
					catch (Exception ex)
					{
						// SqlState 42P01 on PostgreSQL and error 208 on SQL Server both mean the
						// table does not exist, which counts as "no legacy table". Any other error
						// is rethrown.
						if (ex is Npgsql.PostgresException npgsqlEx && npgsqlEx.SqlState == "42P01")
						{
							result = false;
						}
						else if (ex is System.Data.SqlClient.SqlException && (ex as System.Data.SqlClient.SqlException).Number == 208)
						{
							result = false;
						}
						else
						{
							throw;
						}
					}
				}

				// This is reached only when the result is false, including the case where the
				// table was already missing.
				if (!result)
				{
					// We can record that this table no longer exists so we don't need to check for it in the future
					RecordLegacyUnitTestTableDeletion();
				}

				return result;
			}
		}

		private void RecordLegacyUnitTestTableDeletion()
		{
			using (var connector = DatabaseFactory.NewConnection())
			{
				var connection = connector.Connection;
				try
				{
					// The id is fixed at 1, so a second insert may fail. That failure is only
					// logged, so recording the deletion twice does no harm.
					string insert = $"INSERT INTO core_deletedtables (id, name) VALUES (1, '{"builds_unittest"}')";
					connection.Execute(insert);
				}
				catch (Exception ex)
				{
					Log.Write.Debug("Legacy UnitTest Table Deletion", $"An error occurred while inserting deleted table name 'builds_unittest' into table 'core_deletedtables': {ex.Message}");
				}
			}
		}

		/// <summary>
		/// Deletes a stage's messages and then its tests in one transaction, since messages are
		/// found by joining to their tests. It makes at most three attempts, and only retries
		/// timeouts.
		/// </summary>
		public void RemoveUnitTests(Guid stageId, int buildId)
		{
			using (var connector = DatabaseFactory.NewConnection())
			{
				var connection = connector.Connection;
				// The timeout grows by the attempt number: 120s, then 120s after the first
				// failure, then 240s after the second.
				const int defaultTimeout = 120;
				int timeout = defaultTimeout;
				int attempts = 0;
				const int maxAttempts = 3;
				bool success = false;
				
				// The loop ends either on success or by rethrowing, so it cannot run forever.
				while(!success)
				{
					using (var tran = connection.BeginTransaction())
					{
						try
						{
							attempts++;
							DeleteBuildUnitTestMessages(stageId, buildId, connection, tran, timeout);
							DeleteBuildUnitTests(stageId, buildId, connection, tran, timeout);

							tran.Commit();
							success = true;
						}
						catch (Exception ex)
						{
							_log.Debug("RemoveUnitTests", "An error occurred while cleaning up unit tests in database for stage with id '{0}' for build with id '{1}'. Rolling back changes. Details: {2}",
								stageId, buildId, ex.ToDetailedString());

							try
							{
								// Rollback first before taking further action
								tran.Rollback();
							}
							catch (Exception rollbackEx)
							{
								_log.Debug("RemoveUnitTests", "An error occurred while rolling back transaction while cleaning up unit tests in database for stage with id '{0}' for build with id '{1}'. Details: {2}",
									stageId, buildId, rollbackEx.ToDetailedString());
							}

							// There is a good chance we encountered a timeout, stalemate or some other conflict, most likely when concurrently cleaning up builds with Postgres
							// because we are deleting data from multiple tables in the transaction. The other process is at least making progress, so the most likely thing that will allow us
							// to eventually succeed here is to try again potentially with a higher timeout.
							if (attempts < maxAttempts && ex.Message != null && ex.Message.Contains("timeout"))
							{
								// We can't use the approved method of catching conflict error information to determine what type of error we received, so we look 
								// for a timeout which often manifests itself when waiting on locks while after a prior stalemate.
								timeout = (timeout * attempts);
								_log.Debug("RemoveUnitTests", "Retrying cleaning up cleaning up unit tests in database for stage with id '{0}' for build with id '{1}' with increased command timeout of {2}.",
								stageId, buildId, timeout);
								continue;
							}
							throw;
						}
					}
				}
			}
		}

		/// <summary>
		/// Deletes up to 200 message rows per statement until a batch comes back short, all inside
		/// the caller's transaction. It returns the total number of rows deleted.
		/// </summary>
		private int DeleteBuildUnitTestMessages(Guid stageId, int buildId, IDbConnection connection, IDbTransaction transaction, int? commandTimeout)
		{
			Stopwatch deleteTime = Stopwatch.StartNew();
			string tableReference = $"builds_unittestmessage";

			// We bulk delete in very small increments as we do have some builds with a lot of unit tests.
			int batchSize = 200;
			int rows;
			int totalRows = 0;
			do
			{
				Stopwatch sw = Stopwatch.StartNew();
				try
				{
					// PostgreSQL has no DELETE with LIMIT, so the rows are picked by ctid from a
					// limited subquery instead.
					string sql = DatabaseFactory.DbType == DatabaseType.PostgreSQL
						? $@"DELETE FROM {tableReference} WHERE ctid = ANY(ARRAY(SELECT T.ctid FROM {tableReference} T INNER JOIN {"builds_unittestv2"} UT ON T.UnitTestId = UT.Id WHERE UT.stageId = @stageId AND UT.buildId  = @buildId LIMIT {batchSize}))"
						: $"DELETE TOP ({batchSize}) {tableReference} FROM {tableReference} T INNER JOIN {"builds_unittestv2"} UT ON T.UnitTestId = UT.Id WHERE UT.stageId = @stageId AND UT.buildId  = @buildId";

					rows = connection.Execute(sql, new { stageId, buildId }, transaction, commandTimeout);
					totalRows += rows;
				}
				catch (Exception ex)
				{
					// A timeout is wrapped in DatabaseException with its message kept, so the
					// caller's check for "timeout" still matches it.
					if (ex.Message.Contains("timeout"))
					{
						// We encounterd a timeout on a delete while deleting
						var msg = $"Timeout occurred during delete on table '{tableReference}' for stage with id {stageId} for build with id {buildId}. Elapsed time: {sw.ElapsedMilliseconds}ms. Details: {ex.ToDetailedString()}";
						_log.Debug("Cleanup", msg);
						throw new DatabaseException(msg, ex);
					}
					throw;
				}
			}
			while (rows == batchSize);

			_log.Debug("Cleanup", $"Delete on table '{tableReference}' for stage with id {stageId} for build with id {buildId} was successful. Number of rows updated: {totalRows}. Elapsed time: {deleteTime.ElapsedMilliseconds}ms.");
			return totalRows;
		}

		/// <summary>
		/// Same batching as the message delete, but here the rows are filtered directly on stage
		/// and build. It must run after the messages are removed.
		/// </summary>
		private int DeleteBuildUnitTests(Guid stageId,  int buildId, IDbConnection connection, IDbTransaction transaction, int? commandTimeout)
		{
			Stopwatch deleteTime = Stopwatch.StartNew();
			string tableReference = $"builds_unittestv2";

			// We bulk delete in very small increments as we do have some builds with a lot of unit tests.
			int batchSize = 200;
			int rows;
			int totalRows = 0;
			do
			{
				Stopwatch sw = Stopwatch.StartNew();
				try
				{
					string sql = DatabaseFactory.DbType == DatabaseType.PostgreSQL
						? $"DELETE FROM {tableReference} WHERE ctid = ANY(ARRAY(SELECT ctid FROM {tableReference} WHERE stageId = @stageId AND buildId = @buildId LIMIT {batchSize}))"
						: $"DELETE TOP ({batchSize}) FROM {tableReference} WHERE stageId = @stageId AND buildId = @buildId ";

					rows = connection.Execute(sql, new { stageId, buildId }, transaction, commandTimeout);
					totalRows += rows;
				}
				catch (Exception ex)
				{
					if (ex.Message.Contains("timeout"))
					{
						// We encounterd a timeout on a delete while deleting
						var msg = $"Timeout occurred during delete on table '{tableReference}' for stage with id {stageId} for build with id {buildId}. Elapsed time: {sw.ElapsedMilliseconds}ms. Details: {ex.ToDetailedString()}";
						_log.Debug("Cleanup", msg);
						throw new DatabaseException(msg, ex);
					}
					throw;
				}
			}
			while (rows == batchSize);

			_log.Debug("Cleanup", $"Delete on table '{tableReference}' for stage with id {stageId} for build with id {buildId} was successful. Number of rows updated: {totalRows}. Elapsed time: {deleteTime.ElapsedMilliseconds}ms.");
			return totalRows;
		}
	}
}
