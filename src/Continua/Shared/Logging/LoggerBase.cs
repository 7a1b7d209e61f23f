using System;
using System.Globalization;

namespace Continua.Shared.Logging
{
	/// <summary>
	/// Filters messages by Level the way ConsoleLogger does and hands on the ones to write.
	/// Debug messages are written only at Level.Debug; other messages by their importance:
	/// Minimal keeps High, Normal keeps Medium and High, higher levels keep all.
	/// </summary>
	[Serializable]
	public abstract class LoggerBase : ILogger
	{
		protected LoggerBase()
		{
			Level = Level.Information;
		}

		public Level Level { get; set; }
		public string Options { get; set; }

		public virtual void SetUp(LoggerSettings settings)
		{
		}

		/// <summary>
		/// Writes one message that passed the level filter; type is Debug, Information, Warning,
		/// Error or Fatal, and category may be null.
		/// </summary>
		protected abstract void Write(string type, Importance importance, string category, string message);

		public void Debug(string message)
		{
			if (Level == Level.Debug)
				Write("Debug", Importance.Low, null, message);
		}

		public void Debug(string format, params object[] args)
		{
			if (Level == Level.Debug)
				Write("Debug", Importance.Low, null, Format(format, args));
		}

		public void Debug(string category, string format, params object[] args)
		{
			if (Level == Level.Debug)
				Write("Debug", Importance.Low, category, Format(format, args));
		}

		public void Information(string category, string message)
		{
			Information(Importance.Medium, category, message);
		}
		public void Information(string category, string format, params object[] args)
		{
			Information(Importance.Medium, category, Format(format, args));
		}
		public void Information(Importance importance, string category, string format, params object[] args)
		{
			Information(importance, category, Format(format, args));
		}
		public void Information(Importance importance, string category, string message)
		{
			if (IsEnabled(importance))
				Write("Information", importance, category, message);
		}

		public void Warning(string category, string message)
		{
			Warning(Importance.Medium, category, message);
		}
		public void Warning(string category, string format, params object[] args)
		{
			Warning(Importance.Medium, category, Format(format, args));
		}
		public void Warning(Importance importance, string category, string format, params object[] args)
		{
			Warning(importance, category, Format(format, args));
		}
		public void Warning(Importance importance, string category, string message)
		{
			if (IsEnabled(importance))
				Write("Warning", importance, category, message);
		}

		public void Error(string category, string message)
		{
			Error(Importance.Medium, category, message);
		}
		public void Error(string category, string format, params object[] args)
		{
			Error(Importance.Medium, category, Format(format, args));
		}
		public void Error(Importance importance, string category, string format, params object[] args)
		{
			Error(importance, category, Format(format, args));
		}
		public void Error(Importance importance, string category, string message)
		{
			if (IsEnabled(importance))
				Write("Error", importance, category, message);
		}

		public void Fatal(string category, string format, params object[] args)
		{
			Fatal(category, Format(format, args));
		}
		public void Fatal(string category, string message)
		{
			Write("Fatal", Importance.High, category, message);
		}

		private bool IsEnabled(Importance importance)
		{
			if (Level == Level.Minimal)
				return importance >= Importance.High;
			if (Level == Level.Normal)
				return importance >= Importance.Medium;
			return true;
		}

		/// <summary>
		/// A message given without arguments is kept as it is, so braces in it need no escaping.
		/// </summary>
		internal static string Format(string format, object[] args)
		{
			if (args == null || args.Length == 0)
				return format;
			return string.Format(CultureInfo.CurrentCulture, format, args);
		}
	}
}
