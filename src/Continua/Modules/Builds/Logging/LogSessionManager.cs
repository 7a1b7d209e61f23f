/*
 * Pools log sessions per type and folder under the key "<full type name>folder", compared without
 * case. Idle sessions wait in the available pool, stamped with the time they were returned.
 * Sessions requested without multiple connections are also recorded as open, so a second such
 * request waits on the lock's monitor until CloseSession pulses it or 20 seconds pass.
 * PurgeOnTimeout later closes or disposes idle sessions. The class also keeps a bounded cache of
 * build workspace folders and a per-folder status for text log exports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Continua.Modules.Builds.Common;
using Continua.Shared.Application;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds.Logging
{
	public class LogSessionManager : IStoppableSingleton, ILogSessionManager
	{
		#region Fields

		/// <summary>
		/// Wraps an idle session with the moment it entered the pool. PurgeOnTimeout compares that
		/// moment with the session's own timeout.
		/// </summary>
		private class AvailableSession : IDisposable
		{
			public void Dispose()
			{
				if (Session != null)
				{
					Session.Dispose();
					Session = null;
				}
			}

			public AvailableSession(ILogSession session)
			{
				Session = session;
				Since = DateTime.Now;
			}

			public ILogSession Session { get; private set; }
			public DateTime Since { get; }
		}

		/// <summary>
		/// This lock serves both as the guard for the session dictionaries and as the monitor that
		/// waiting callers sleep on.
		/// </summary>
		private readonly object _sessionLock = new object();
		private readonly ConcurrentDictionary<string, AvailableSession> _availableSessions;
		/// <summary>
		/// This holds only sessions taken without multiple connections. Its entries block further
		/// exclusive requests for the same key.
		/// </summary>
		private readonly ConcurrentDictionary<string, ILogSession> _openSessions;
		private readonly ConcurrentDictionary<string, LogFileStatus> _logExportStatus = new ConcurrentDictionary<string, LogFileStatus>();
		private readonly ConcurrentDictionary<int, CachedValue> _workspaceFolderCache = new ConcurrentDictionary<int, CachedValue>();
		private readonly ILogger _log;
		private const int _cacheMaxSize = 50;
		private static readonly TimeSpan _maxCacheDuration = TimeSpan.FromMinutes(15);

		private class CachedValue
		{
			internal DateTime Timestamp { get; set; }
			internal string Value { get; set;}
		}

		#endregion

		#region Constructors

		public LogSessionManager(ILogger log)
		{
			_log = log;
			_availableSessions = new ConcurrentDictionary<string, AvailableSession>(StringComparer.OrdinalIgnoreCase);
			_openSessions = new ConcurrentDictionary<string, ILogSession>(StringComparer.OrdinalIgnoreCase);
		}

		#endregion

		#region Public Methods
		public void StoreBuildWorkspaceFolder(int buildId, string workspaceFolder)
		{
			var newCachedValue = new CachedValue { Value = workspaceFolder, Timestamp = DateTime.UtcNow };
			_workspaceFolderCache.AddOrUpdate(
				buildId,
				newCachedValue,
				(_, __) => newCachedValue
			);

			// Eviction keeps the 50 newest timestamps. With 51 entries, the oldest one is removed,
			// but the entry just stored is never removed even if it sorts past the limit.
			if (_workspaceFolderCache.Count > _cacheMaxSize) // Check count to see if eviction is needed
			{
				// Perform eviction if cache size exceeds threshold (after adding new item)
				var orderedValues = _workspaceFolderCache
					.ToArray() // Create snapshot
					.OrderByDescending(x => x.Value?.Timestamp)
					.Skip(_cacheMaxSize)
					.Select(x => x.Key)
					.ToList();

				foreach (var key in orderedValues)
				{
					if (key != buildId) // Skip if it's the key we just added
					{
						_workspaceFolderCache.TryRemove(key, out _);
					}
				}
			}
		}

		public string GetBuildWorkspaceFolderFromCache(int buildId)
		{
			// Try to get the cached value for the given buildId
			if (_workspaceFolderCache.TryGetValue(buildId, out CachedValue cachedValue))
			{
				// Check if the cached value is within the allowed expiration duration
				if (DateTime.UtcNow - cachedValue.Timestamp <= _maxCacheDuration)
				{
					return cachedValue.Value; // Return cached value if within expiration
				}
			}

			// Return null if the item is not found or if the cached value is expired
			return null;
		}

		public string GetFilePath<T>(string folder)
		{
			var type = typeof (T);
			// IsAssignableFrom matches T when T is the session type itself or one of its base
			// types or interfaces. The reader type is tested first.
			if (type.IsAssignableFrom(typeof (SQLiteLogReaderSession)))
				return SQLiteLogSession.GetFilePath(folder);

			if (type.IsAssignableFrom(typeof (TextLogWriterSession)))
				return TextLogWriterSession.GetFilePath(folder);

			return null;
		}

		public string GetLegacyFilePath<T>(string folder)
		{
			var type = typeof(T);
			if (type.IsAssignableFrom(typeof(SQLiteLogReaderSession)))
				return SQLiteLogSession.GetLegacyFilePath(folder);

			if (type.IsAssignableFrom(typeof(TextLogWriterSession)))
				return TextLogWriterSession.GetLegacyFilePath(folder);

			return null;
		}

		public bool SessionFileExistsForReading(string folder)
		{
			return File.Exists(GetFilePath<SQLiteLogReaderSession>(folder));
		}

		public ILogReaderSession OpenSessionForReading(string folder)
		{
			lock (_sessionLock)
			{
				return GetAvailableSession<SQLiteLogReaderSession>(folder);
			}
		}

		public ILogWriterSession OpenSessionForWriting(string folder)
		{
			// The SQLite writer allows multiple connections and only the text writer is exclusive.
			// If the 20 second wait runs out, the text session handed to the composite is null.
			var sqlite = GetAvailableSession<SQLiteLogWriterSession>(folder);

			if (BuildConstants.AutogenerateBuildLog)
			{
				var text = GetAvailableSession<TextLogWriterSession>(folder, false);
				return new CompositeLogWriterSession(sqlite, text);
			}
			else
			{
				return sqlite;
			}
		}

		/// <summary>
		/// Each call removes a pooled instance or creates a new one. Without exclusivity, two
		/// callers for the same key therefore get separate instances.
		/// </summary>
		public T GetAvailableSession<T>(string folder, bool allowMultipleConnections = true) where T : ILogSession
		{
			T session = default(T);
			var type = typeof(T);
			var key = $"<{type}>{folder}";

			lock (_sessionLock)
			{
				if (!allowMultipleConnections)
				{
					var startTime = DateTime.Now;
					// Monitor.Wait releases the lock while sleeping, which lets CloseSession or
					// CloseAndPurgeSession take it and pulse. The 500 ms limit makes the loop
					// re-check the key and the 20 second deadline even without a pulse.
					while (_openSessions.TryGetValue(key, out _))
					{
						if (startTime.AddSeconds(20) < DateTime.Now)
						{
							_log.Warning("Log Session Manager", "Failed to get session of type {0} for folder '{1}' after waiting {2} seconds for an open session to become available.", type, folder, 20);
							return default(T);
						}

						Monitor.Wait(_sessionLock, 500);
					}
				}

				if (_availableSessions.TryRemove(key, out var item))
				{
					session = (T)item.Session;
				}
				
				if (session == null)
				{
					_log.Debug("LogSessionManager", "Creating a new log session of type {0} for folder '{1}'.", type, folder);
					try
					{
						// Text sessions are built from the folder alone, and every other type also
						// gets the logger.
						if (type == typeof (TextLogWriterSession))
						{
							session = (T) Activator.CreateInstance(type, new object[] { folder });
						}
						else
						{
							session = (T)Activator.CreateInstance(type, new object[] { folder, _log });
						}
					}
					catch (System.Reflection.TargetInvocationException e)
					{
						// Rethrowing the inner exception lets callers see the constructor's own
						// failure rather than the reflection wrapper.
						if (e.InnerException != null)
							throw e.InnerException;
						
						throw;
					}
				}

				if (session.IsClosed)
				{
					_log.Debug("LogSessionManager", "Reopening closed session of type {0} for folder '{1}'.", type, folder);

					session.ReOpenClosedConnection();
				}

				if (!allowMultipleConnections)
				{
					if (_openSessions.TryRemove(key, out var openSession))
					{
						//shouldn't really happen
						if (!ReferenceEquals(openSession, session))
						{
							openSession.Dispose();
							openSession = null;
						}
					}

					// Recording the session as open makes later exclusive requests for this key
					// wait until it is closed.
					_openSessions.AddOrUpdate(key, session, (_, __) => session);
				}
			}

			return session;
		}

		public void CloseSession(ILogSession logSession)
		{
			if (logSession == null)
				return;

			// A composite has no pool key of its own, so each inner writer is returned on its own.
			if (logSession is CompositeLogWriterSession composite)
			{
				foreach (var writerSession in composite.LogWriters)
				{
					CloseSession(writerSession);
				}

				return;
			}

			var type = logSession.GetType();
			var folder = logSession.Folder;
			var key = $"<{type}>{folder}";

			lock (_sessionLock)
			{
				// A different instance already pooled under the key is disposed, so one session
				// per key stays pooled. The returned session gets a fresh Since, which restarts
				// its timeout.
				if (!_availableSessions.TryRemove(key, out var availableSession))
				{
					availableSession = new AvailableSession(logSession);
				}
				else if (!ReferenceEquals(availableSession.Session, logSession))
				{
					availableSession.Dispose();
					availableSession = new AvailableSession(logSession);
				}
				_availableSessions.AddOrUpdate(key, availableSession, (k,v) => { return new AvailableSession(v.Session); });

				if (_openSessions.TryRemove(key, out var openSession))
				{
					if (!ReferenceEquals(openSession, logSession))
						openSession.Dispose();
					openSession = null;
				}
				// This wakes one caller waiting in GetAvailableSession, so it can take the key now
				// freed from the open set.
				Monitor.Pulse(_sessionLock);
			}
		}

		public void CloseAndPurgeSessions(string folder, int buildId, bool writeOnly = true)
		{
			CloseAndPurgeSession(typeof(SQLiteLogWriterSession), folder);
			CloseAndPurgeSession(typeof(TextLogWriterSession), folder);

			if (!writeOnly)
			{
				CloseAndPurgeSession(typeof(SQLiteLogReaderSession), folder);
			}

			_log.Debug("LogSessionManager", "Number of open sessions is {0} and number of available sessions is {1} after purging log sessions for build id {2}", _openSessions.Count, _availableSessions.Count, buildId);
		}

		private void CloseAndPurgeSession(Type type, string folder)
		{
			var key = $"<{type}>{folder}";

			lock (_sessionLock)
			{
				// This disposes the session whether it is in use or idle. A pulse follows so that
				// a waiter sees the key gone instead of waiting out its 20 seconds.
				if (_openSessions.TryRemove(key, out var openSession))
				{
					openSession.Dispose();
					openSession = null;
				}

				if (_availableSessions.TryRemove(key, out var availableSession))
				{
					availableSession.Dispose();
					availableSession = null;
				}
				
				Monitor.Pulse(_sessionLock);
			}
		}

		private void PurgeAvailableSession(string key)
		{
			lock (_sessionLock)
			{
				// A session that is still open is left in place, and so is any pooled one for that
				// key.
				if (_openSessions.ContainsKey(key))
					return;

				if (!_availableSessions.TryRemove(key, out var session))
					return;
				
				if (!_openSessions.ContainsKey(key))
					session.Dispose();
				
				_log.Debug("LogSessionManager", "Disposed of log session for type and folder '{0}'.", key);
			}
		}

		public bool DeleteSessionLogs(string folder, string configurationName, string buildLink)
		{
			#region Read (SQLite)
			var readKey = $"<{typeof(SQLiteLogReaderSession)}>{folder}";
			var writeKey = $"<{typeof(SQLiteLogWriterSession)}>{folder}";

			// Deletion is refused while either SQLite session for the folder is exclusively open.
			// The later text check can return false after the SQLite files are already deleted.
			if (_openSessions.Keys.Any(k => k == readKey || k == writeKey))
				return false;

			PurgeAvailableSession(readKey);
			PurgeAvailableSession(writeKey);

			var sqliteLogFile = SQLiteLogSession.GetLegacyFilePath(folder);
			DeleteLog(sqliteLogFile, configurationName, buildLink);

			sqliteLogFile = SQLiteLogSession.GetFilePath(folder);
			DeleteLog(sqliteLogFile, configurationName, buildLink); 
			#endregion

			#region Write (Text)

			var key = $"<{typeof(TextLogWriterSession)}>{folder}";

			if (_openSessions.Keys.Any(k => k == key))
				return false;

			PurgeAvailableSession(key);

			var textLogFile = TextLogWriterSession.GetLegacyFilePath(folder);
			DeleteLog(textLogFile, configurationName, buildLink);

			textLogFile = TextLogWriterSession.GetFilePath(folder);
			DeleteLog(textLogFile, configurationName, buildLink);
			#endregion

			return true;
		}

		/// <summary>
		/// Failures are logged as warnings and not thrown, so one undeletable file does not stop
		/// the other deletions.
		/// </summary>
		private void DeleteLog(string path, string configurationName, string buildLink)
		{
			try
			{
				if (File.Exists(path))
				{
					_log.Debug("LogSessionManager", "Cleanup: Deleting log file '{0}' for build '{1}' of configuration '{2}'",
						path, buildLink, configurationName);
					File.Delete(path);
				}
			}
			catch (Exception e)
			{
				_log.Warning("LogSessionManager", "Cleanup: An error occurred while deleting log file '{0}' for build '{1}' of configuration '{2}'. Details: {3}",
					path, buildLink, configurationName, e.Message);
			}
		}

		public bool IsSessionOpen(string folder)
		{
			// The suffix match counts a session of any type for the folder, but only exclusively
			// taken sessions are present here.
			return _openSessions.Keys.Any(k => k.EndsWith($">{folder}"));
		}

		public LogFileStatus GetLogExportStatus(string folder)
		{
			return !_logExportStatus.TryGetValue(folder, out var result) ? LogFileStatus.Unknown : result;
		}

		public bool StartLogExport(string folder)
		{
			// A finished or failed export is replaced by Generating. A concurrent TryAdd for the
			// same folder makes this call return false.
			if (_logExportStatus.TryGetValue(folder, out var result))
			{
				if (result == LogFileStatus.Generating)
					return false;
				_logExportStatus.TryRemove(folder, out _);
			}

			return _logExportStatus.TryAdd(folder, LogFileStatus.Generating);
		}

		public void CompleteLogExport(string folder, LogFileStatus newStatus = LogFileStatus.Exists)
		{
			if (newStatus == LogFileStatus.Exists)
			{
				_logExportStatus.TryRemove(folder, out _);
			}
			
			_logExportStatus.AddOrUpdate(folder, newStatus, (key, existingVal) => newStatus);
		}

		public void PurgeOnTimeout()
		{
			foreach (var sessionInfo in _availableSessions.Keys)
			{
				// The lock is taken per key, so other callers can run between items. Each item is
				// taken out while it is checked and put back unless it is disposed.
				lock (_sessionLock)
				{
					if (_openSessions.ContainsKey(sessionInfo))
						continue;
				
					if (!_availableSessions.TryRemove(sessionInfo, out var item))
						continue;

					var timeOutInSeconds = item.Session == null ? 0 : item.Session.TimeOutInSeconds;
					// For example, with a 300 second timeout, a session returned at 10:00 has
					// timed out at 10:06, because 10:00 is earlier than 10:01.
					if (item.Since < DateTime.Now.AddSeconds(-timeOutInSeconds))
					{
						if (_openSessions.ContainsKey(sessionInfo))
							continue;
					
						if (item.Session.KeepSessionAvailableAfterTimeout)
						{
							_log.Debug("LogSessionManager", "Closed connection for log session of type and folder '{0}'.", sessionInfo);
							item.Session.CloseConnection();
						}
						else
						{
							_log.Debug("LogSessionManager", "Disposed of log session of type and folder '{0}'.", sessionInfo);
							item.Dispose();
							item = null;
							continue;
						}
					}

					// Sessions that are kept keep their original Since, so they count as timed out
					// again on the next pass.
					_availableSessions.TryAdd(sessionInfo, item);
				}
			}
		}

		public void OnApplicationStopping()
		{
			// The pooled values are captured before both dictionaries are cleared and are disposed
			// afterwards. Open sessions are not in the pool and are not disposed here.
			var sesssions = _availableSessions.Values;
			_availableSessions.Clear();
			_openSessions.Clear();

			foreach (var item in sesssions)
			{
				item.Session.Dispose();
			}
		}

		public LogFileStatus CheckLogFile(string workspaceFolder, out long fileLengthInBytes)
		{
			fileLengthInBytes = 0;
			if (string.IsNullOrWhiteSpace(workspaceFolder))
				return LogFileStatus.Missing;

			// The current path is tried before the legacy one, first for the text log and then for
			// the SQLite log. An existing text log wins and reports its size.
			var logFilePath = GetFilePath<TextLogWriterSession>(workspaceFolder);
			if (!File.Exists(logFilePath))
			{
				logFilePath = GetLegacyFilePath<TextLogWriterSession>(workspaceFolder);
			}

			if (File.Exists(logFilePath))
			{
				fileLengthInBytes = new FileInfo(logFilePath).Length;
				return LogFileStatus.Exists;
			}

			logFilePath = GetFilePath<SQLiteLogReaderSession>(workspaceFolder);
			if (!File.Exists(logFilePath))
			{
				logFilePath = GetLegacyFilePath<SQLiteLogReaderSession>(workspaceFolder);
			}

			if (!File.Exists(logFilePath))
				return LogFileStatus.Missing;

			var status = GetLogExportStatus(workspaceFolder);
			// At this point only a SQLite log exists, so a stored Exists status does not match the
			// disk and is returned as Unknown.
			if (status == LogFileStatus.Exists)
			{
				CompleteLogExport(workspaceFolder, LogFileStatus.Exists);
				status = LogFileStatus.Unknown;
			}

			return status;
		}

		#endregion
	}
}
