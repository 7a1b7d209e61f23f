/*
 * Manages a build log kept in a SQLite file under a build folder. Open resolves the file path, has
 * EnsureDatabase create, migrate or upgrade the file, then opens the shared Connection that
 * derived sessions and GetMetrics use. EnsureDatabase runs under a per-instance lock and makes up
 * to three attempts. For writing, a missing file is created; for reading, it can only be recovered
 * by running an external migrator on a legacy file. Derived classes reopen through
 * ReOpenClosedConnection, and CloseConnection and Dispose both null the connection, which IsClosed
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.Info;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Metrics;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Path = Alphaleonis.Win32.Filesystem.Path;

namespace Continua.Modules.Builds.Logging
{
	public abstract class SQLiteLogSession : ILogSession
	{
		protected readonly ILogger _log;
		protected SQLiteConnection Connection;
		private const string _migrationLogFileName = "buildLog_migration_log.txt";

		/// <summary>
		/// Serialises the check-create-upgrade sequence in EnsureDatabase for this instance only;
		/// separate session objects do not share it.
		/// </summary>
		private readonly object _dbLock = new object();

		public SQLiteLogSession(string folder, ILogger log)
		{
			Folder = folder;
			_log = log;
			// This property has no setter, so it stays false here; TimeOutInSeconds defaults to
			// 300 but derived classes may override its getter.
			KeepSessionAvailableAfterTimeout = false;
			TimeOutInSeconds = 300;
		}

		public bool KeepSessionAvailableAfterTimeout { get; }

		public void CloseConnection()
		{
			if(Connection != null)
			{
				Connection.Close();
				Connection = null;
			}
		}

		/// <summary>
		/// Under the .NET Framework this attribute lets the catch below receive an
		/// AccessViolationException from native SQLite code, turning it into an ordinary exception.
		/// </summary>
		[HandleProcessCorruptedStateExceptions]
		protected void Open(LogAccessType logAccessType)
		{
			var filename = GetFilePath(Folder);
			var connectionString = CreateConnectionString(filename);
			var readOnly = logAccessType == LogAccessType.ForReading;
			// Read access never creates a file, so a failure with no recorded error means the
			// database does not exist and is reported as not found rather than as a generic error.
			if(!EnsureDatabase(filename, connectionString, readOnly))
			{
				if(string.IsNullOrEmpty(DatabaseOpenErrorMessage))
					throw new ResourceNotFoundException("Log", "Path", $"{filename} (access type= {logAccessType})");
				else
					throw new Exception("Error opening log database: " + DatabaseOpenErrorMessage);
			}
			Connection = new SQLiteConnection(connectionString);
			try {
				Connection.Open();
			} catch (AccessViolationException ex) {
				throw new Exception("Access violation raised when opening a Sqlite connection to the log database: " + ex.ToDetailedString());
			}
		}

		public abstract void ReOpenClosedConnection();

		public virtual int TimeOutInSeconds { get; }

		public string Folder { get; }

		public string DatabaseOpenErrorMessage { get; private set; }

		public static string GetFilePath(string folder)
		{
			return PathUtilities.Combine(folder, "__ci_build_log", "buildLog.sqlite3");
		}

		public static string GetLegacyFilePath(string folder)
		{
			return PathUtilities.Combine(folder, "", "log");
		}

		private static string CreateConnectionString(string filename)
		{
			// WAL journaling with synchronous off favours write speed over durability on power
			// loss; DateTimeKind=Utc makes dates read back as UTC.
			return "Data Source='" + filename + "';Version=3;journal mode=WAL;synchronous=OFF;DateTimeKind=Utc";
		}

		private bool MigrateLegacyDataBase()
		{
			var legacyFilePath = PathUtilities.Combine(Folder, "log");
			// With no legacy file there is nothing to migrate, and EnsureDatabase then treats the
			// database as absent.
			if(!File.Exists(legacyFilePath)) return false;

			var exePath = PathUtilities.Combine(AppDomain.CurrentDomain.BaseDirectory, "Continua.BuildLogMigrator.exe");
			if(!File.Exists(exePath))
				throw new ToolNotFoundException($"Log database migrator executable '{exePath}' cannot be found.");

			var arguments = new ProcessArguments();
			arguments.Add(legacyFilePath);
			var outputPath = PathUtilities.Combine(Folder, "__ci_build_log", _migrationLogFileName);
			arguments.AddWithValue("--logFile", outputPath);

			var timeoutMilliseconds = 6000;
			var stopCode = -1;

			// Runs the migrator with a 6000 ms timeout and captures its output for the failure
			// message below.
			var exitCode = ProcessRunner.RunProcess(exePath, arguments, null, null, out var output, null, null,
				timeoutMilliseconds, stopCode, null, null, null, false, true, true, Log.Write, null, null);

			if(exitCode == 0) {
				// The migration log is kept unless the logger level compares below Level.Debug; a
				// failed delete only warns, since the migration itself succeeded.
				try {
					if(_log.Level < Level.Debug)
						FileUtilities.DeleteFile(outputPath);
				} catch(Exception ex) {
					_log.Warning("Log Database", $"Ignoring an error which occurred while deleting migration log database at '{outputPath}': {ex.Message}.");
				}
			}
			else {
				_log.Error("Log Database", $"Migration of legacy log database at '{legacyFilePath}' failed. Exit code is {exitCode}. Process output is: {output}. See log file at: {outputPath}");
			}
			return exitCode == 0;
		}

		private bool EnsureDatabase(string filename, string connectionString, bool readOnly)
		{
			var iteration = 0;
			// The condition increments iteration, so attempts run with iteration 1, 2 and 3.
			while (iteration++ < 3)
			{
				try
				{
					lock (_dbLock)
					{
						if (File.Exists(filename))
						{
							// A zero-length file is deleted so it is recreated or migrated below.
							if (File.GetSize(filename) < 1)
							{
								FileUtilities.DeleteFile(filename);
							}
						}

						if (!File.Exists(filename))
						{
							if(readOnly) {
								if(MigrateLegacyDataBase()) {
									// A successful migration produces the file, so the loop
									// re-checks it without spending an attempt.
									iteration--;
									continue;
								}
								return false;
							}
							Directory.CreateDirectory(Path.GetDirectoryName(filename));
							SQLiteConnection.CreateFile(filename);
							Thread.Sleep(1);
						}
						try {
							var migrations = new SQLiteLogMigrations(_log);
							// An Upgrade that returns false spends an attempt and retries. An
							// exception from it ends the method and records the message that Open
							// reports.
							if(!migrations.Upgrade(connectionString))
							{
								_log.Debug("Log Database", "SQLite database update failed");
								continue;
							}
						}
						catch(Exception ex) {
							DatabaseOpenErrorMessage = ex.ToString();
							_log.Error("Log Database", "Error while upgrading log database: {0}", DatabaseOpenErrorMessage);
							return false;
						}
					}
					return true;
				}
				catch (Exception exception)
				{
					DatabaseOpenErrorMessage = exception.ToString();
					// Only SQLite errors mentioning the Microsoft CRT are retried, after a 10 ms
					// pause, and only while iteration is 1 or 2; any other error fails at once.
					if(exception is SQLiteException && exception.Message.Contains("Microsoft CRT") && iteration < 3) {
						_log.Debug("Log Database", "Error accessing log database: {0}. Retrying... ", DatabaseOpenErrorMessage);
						Thread.Sleep(10);
						continue;
					}
					_log.Error("Log Database", "Error accessing log database: {0}", DatabaseOpenErrorMessage);
					return false;
				}
			}

			_log.Debug("Log Database", $"Failed to get SQLite database after {iteration} attempts");

			return false;
		}
		public IList<Metric> GetMetrics(Guid stageId)
		{
			var metrics = new List<Metric>();

			// Connection is null after CloseConnection or Dispose, so the derived class reopens it
			// first.
			ReOpenClosedConnection();
			using(var command = Connection.CreateCommand())
			{
				command.CommandText = "SELECT Id, ExecutionId, Category, Name, Value, [Type] FROM Metric WHERE StageId = @p0 ORDER BY Category, Name";
				command.Parameters.AddWithValue("@p0", stageId);

				using(var reader = command.ExecuteReader())
				{
					while(reader.Read())
					{
						var metric = new Metric
									 {
										 Id = reader.GetInt32(0),
										 ExecutionId = reader.GetGuid(1),
										 Category = reader.GetString(2),
										 Name = reader.GetString(3)
									 };
						// When GetDecimal throws FormatException, the column is read as text and
						// parsed by FromUnknownCultureNumberTextToDecimal.
						try {
							metric.Value = reader.GetDecimal(4);
						}
						catch(FormatException) {
							var str = reader.GetString(4);
							metric.Value = str.FromUnknownCultureNumberTextToDecimal();
						}
						metric.Type = (MetricType) reader.GetInt32(5);
						metrics.Add(metric);
					}
				}

			}

			return metrics;
		}

		/// <summary>
		/// Adds a typed parameter with no value and returns it, so callers can set Value before
		/// each execution of a reused command.
		/// </summary>
		protected static SQLiteParameter CreateCommandParameter(SQLiteCommand command, string name, DbType type)
		{
			var parameter = command.CreateParameter();
			parameter.ParameterName = name;
			parameter.DbType = type;
			command.Parameters.Add(parameter);
			return parameter;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			// With disposing false nothing is released; only Dispose() frees the connection.
			if (!disposing)
				return;

			if (Connection != null)
			{
				Connection.Dispose();
				Connection = null;
			}
		}

		public bool IsClosed => Connection == null;
	}
}
