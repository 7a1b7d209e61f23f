using System;
using System.Diagnostics;

namespace Continua.Shared.Logging
{
	/// <summary>
	/// Writes log messages to the Windows Application event log, under the application's name as
	/// the event source. Where there is no Windows event log (Mono on Linux or macOS) it writes
	/// nothing and says so once to the file logger.
	/// </summary>
	[Serializable]
	public class WindowsEventLogLogger : LoggerBase
	{
		private string _source;
		private FileLogger _fileLogger;

		private static bool IsEventLogAvailable
		{
			get { return Environment.OSVersion.Platform == PlatformID.Win32NT; }
		}

		/// <summary>
		/// Creates the event source for the application when it does not exist yet; needs
		/// administrator rights the first time. Does nothing where there is no event log.
		/// </summary>
		public static void RegisterEventSource(string source)
		{
			if (!IsEventLogAvailable)
				return;

			if (!EventLog.SourceExists(source))
				EventLog.CreateEventSource(source, "Application");
		}

		public override void SetUp(LoggerSettings settings)
		{
			_source = settings.ApplicationName;
			_fileLogger = settings.FileLogger;

			if (!IsEventLogAvailable)
				_fileLogger?.Warning("Event Log", "The Windows event log is not available on this platform, so the event log logger writes nothing.");
		}

		protected override void Write(string type, Importance importance, string category, string message)
		{
			if (!IsEventLogAvailable || _source == null)
				return;

			var entryType = type == "Error" || type == "Fatal" ? EventLogEntryType.Error
				: type == "Warning" ? EventLogEntryType.Warning
				: EventLogEntryType.Information;
			var text = string.IsNullOrEmpty(category) ? message : "[" + category + "] " + message;

			try
			{
				EventLog.WriteEntry(_source, text, entryType);
			}
			catch (Exception ex)
			{
				// A missing source or a full log must not stop the application; the file log
				// keeps the reason.
				_fileLogger?.Warning("Event Log", "Could not write to the event log: {0}", ex.Message);
			}
		}
	}
}
