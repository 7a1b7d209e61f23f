/*
 * Opens a SQL Server Compact log database stored as a file named "log" inside a folder and reads
 * metrics from it. Open builds the path and connection string and calls EnsureDatabase under a
 * lock. EnsureDatabase creates the file when writing is allowed and runs migrations. Only if that
 * succeeds does Open create and open the shared Connection field; a failure becomes an exception
 * built from DatabaseOpenErrorMessage. GetMetrics relies on the subclass's ReOpenClosedConnection
 * to leave a live Connection before querying. CloseConnection and Dispose both release the
 * connection and set it to null, which is what IsClosed reports.
 */
using Continua.Shared.Exceptions;

namespace Continua.Modules.Builds.Logging
{
	using System;
	using System.Collections.Generic;
	using System.Data.SqlServerCe;

	using Continua.Shared.Logging;
    using Continua.Stepping.Common;

    public abstract partial class SqlCeLogSession : ILogSession, IDisposable
	{
		protected SqlCeConnection Connection;

		private const string LogFileName = "log";

		protected readonly ILogger _log;

		/// <summary>
		/// The lock is per instance, so it serializes the existence check, creation and migration
		/// only for calls on this session, not across sessions that share the same file.
		/// </summary>
		private readonly object dbLock = new object();

		public SqlCeLogSession(string folder, ILogger log)
		{
			Folder = folder;
		    _log = log;
			KeepSessionAvailableAfterTimeout = false;
			// Defaults for the session; TimeOutInSeconds is virtual, so a subclass can report a
			// different value regardless of this assignment.
			TimeOutInSeconds = 300;
		}

		public bool KeepSessionAvailableAfterTimeout
		{
			get;
		}

		public void CloseConnection()
		{
			// Setting Connection to null afterwards makes IsClosed true and turns a repeated call
			// into a no-op.
			if (Connection != null)
			{
				Connection.Close();
				Connection = null;
			}
		}

		protected void Open(LogAccessType logAccessType)
		{
			// Uses the static overload with Folder, so an override of the virtual GetFilePath does
			// not change which file is opened here.
			var filename = GetFilePath(Folder);
			var connectionString = CreateConnectionString(filename);
		    var readOnly = logAccessType == LogAccessType.ForReading;
			// A read-only open of a missing file returns false without setting
			// DatabaseOpenErrorMessage, so it ends in ResourceNotFoundException; migration or
			// access failures set the message and surface as a plain Exception.
			if (!EnsureDatabase(filename, connectionString, readOnly))
			{
				//the error message reflects the problem.
				if (String.IsNullOrEmpty(DatabaseOpenErrorMessage))
				{
					throw new ResourceNotFoundException("Log", "Path", String.Format("{0} (access type= {1})", filename, logAccessType));
				}
				throw new Exception(String.Format("Error opening log database: {0}", DatabaseOpenErrorMessage));
			}

			// Connection is assigned only after EnsureDatabase succeeds; a connection already held
			// in the field is not closed first.
			Connection = new SqlCeConnection(connectionString);
			Connection.Open();
		}

		public abstract void ReOpenClosedConnection();

	    public virtual int TimeOutInSeconds { get; }

	    public string Folder { get; }

		public string DatabaseOpenErrorMessage { get; private set; }

		public virtual string GetFilePath()
		{
			return Alphaleonis.Win32.Filesystem.Path.Combine(Folder, LogFileName);
		}

		public static string GetFilePath(string folder)
		{
			return Alphaleonis.Win32.Filesystem.Path.Combine(folder, LogFileName);
		}

		/// <summary>
		/// Constructs connection string to the given <see cref="filename"/>
		/// </summary>
		private static string CreateConnectionString(string filename)
		{
			// Per SQL CE connection string rules, Max Database Size is in megabytes and Max Buffer
			// Size in kilobytes.
			return String.Format("Data Source='{0}';Max Database Size=4091; Max Buffer Size = 1024;", filename);
		}

		/// <summary>
		/// Ensures the log database exists and is the latest version.
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="connectionString"></param>
		/// <returns>Returns true when the database was created or upgraded successfully.</returns>
		private bool EnsureDatabase(string filename, string connectionString, bool readOnly)
		{
			try
			{
				lock (dbLock)
				{
					if(!Alphaleonis.Win32.Filesystem.File.Exists(filename))
					{
					   // A missing file is created only when writing is allowed; an existing file
					   // goes straight to migrations.
					   if (readOnly)
					   {
					       return false;
					   }

                        using (var engine = new SqlCeEngine(connectionString))
                            engine.CreateDatabase();
					}

					// Migrations run on every successful check, read-only opens included; this
					// inner catch reports upgrade failures, while the outer one covers the
					// existence check and creation.
					try
					{
						var upgrade = new SqlCeLogMigrations();
						upgrade.Upgrade(connectionString);
					}
					catch (Exception ex)
					{
						DatabaseOpenErrorMessage = ex.ToDetailedString();
					    _log.Error("SQL CE", "Error while upgrading log database: {0}", DatabaseOpenErrorMessage);
						return false;
					}


					return true;
				}
			}
			catch (Exception e)
			{
				DatabaseOpenErrorMessage = e.ToDetailedString();
			    _log.Error("SQL CE", "Error accessing log database: {0}", DatabaseOpenErrorMessage);
				return false;
			}
		}
	

        public IList<Metric> GetMetrics(Guid stageId)
        {
            var metrics = new List<Metric>();

            // The subclass must leave Connection non-null here, since CreateCommand is called on
            // it directly.
            ReOpenClosedConnection();

            using (var command = Connection.CreateCommand())
            {
                // Rows are ordered by Category then Name; a stage with no metrics yields an empty
                // list.
                command.CommandText =
                    @"SELECT Id, ExecutionId, Category, Name, Value, [Type] FROM Metric WHERE StageId = @p0 ORDER BY Category, Name";
                command.Parameters.AddWithValue("@p0", stageId);

                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        var metric = new Metric();
                        metric.Id =  reader.GetInt32(0);
                        metric.ExecutionId =  reader.GetGuid(1);
                        metric.Category =  reader.GetString(2);
                        metric.Name =  reader.GetString(3);
                        metric.Value =  reader.GetDecimal(4);
                        // The stored integer is cast straight to MetricType, so a number with no
                        // matching member is kept as that raw value.
                        metric.Type =  (Shared.Metrics.MetricType) reader.GetInt32(5);

                        metrics.Add(metric);
                    }
                }
            }

            return metrics;
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // On the finalizer path (disposing false) no managed object is touched.
            if (!disposing)
                return;

            if (Connection != null)
            {
                Connection.Dispose();
                Connection = null;
            }
        }

	    public bool IsClosed => (Connection == null);
	}
}
