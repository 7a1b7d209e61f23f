namespace Continua.Shared.Logging
{
	/// <summary>
	/// A log writer. Messages with arguments are composite format strings; messages without
	/// arguments are written as they are.
	/// </summary>
	public interface ILogger
	{
		Level Level { get; set; }

		/// <summary>
		/// Logger specific settings from the logger's configuration element.
		/// </summary>
		string Options { get; set; }

		/// <summary>
		/// Called once for each configured logger before the first message.
		/// </summary>
		void SetUp(LoggerSettings settings);

		void Debug(string message);
		void Debug(string format, params object[] args);
		void Debug(string category, string format, params object[] args);

		void Information(string category, string message);
		void Information(string category, string format, params object[] args);
		void Information(Importance importance, string category, string message);
		void Information(Importance importance, string category, string format, params object[] args);

		void Warning(string category, string message);
		void Warning(string category, string format, params object[] args);
		void Warning(Importance importance, string category, string message);
		void Warning(Importance importance, string category, string format, params object[] args);

		void Error(string category, string message);
		void Error(string category, string format, params object[] args);
		void Error(Importance importance, string category, string message);
		void Error(Importance importance, string category, string format, params object[] args);

		void Fatal(string category, string message);
		void Fatal(string category, string format, params object[] args);
	}
}
