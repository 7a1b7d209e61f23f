using System;

namespace Continua.Shared.Logging
{
	/// <summary>
	/// What every configured logger is set up with.
	/// </summary>
	[Serializable]
	public class LoggerSettings
	{
		public LoggerSettings(string applicationName, FileLogger fileLogger)
		{
			ApplicationName = applicationName;
			FileLogger = fileLogger;
		}

		/// <summary>
		/// The service name; file logs are named and event log entries are sourced after it.
		/// </summary>
		public string ApplicationName { get; private set; }

		/// <summary>
		/// The first configured file logger, or null. Other loggers report their own failures
		/// to it.
		/// </summary>
		public FileLogger FileLogger { get; private set; }
	}
}
