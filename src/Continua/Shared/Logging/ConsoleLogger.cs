/*
 * Writes log messages to standard output as plain lines, prefixing categorised messages with
 * "[category] ". Every public overload formats its text and funnels into WriteToConsole, which
 * drops messages below the threshold set by Level. Debug output is also gated on Level being
 * Debug. Warning, Error and Fatal produce the same line shape as Information, so the console text
 * carries no severity label.
 */
using System;
using System.Globalization;

namespace Continua.Shared.Logging
{
	/// <summary>
	/// ConsoleLogger is a logger service that writes logs to the console
	/// </summary>
	internal class ConsoleLogger : ILogger
	{
		public bool WriteTimestamp { get; set; }
		public Level Level { get; set; }
		public string Options { get; set; }
		
		/// <summary>
		/// Initiate a new instance of ConsoleLogger class
		/// </summary>
		public ConsoleLogger() : this(Level.Normal, true)
		{
		}

		/// <summary>
		/// Both values are stored as given; the parameterless constructor chains here with
		/// Level.Normal and timestamps on.
		/// </summary>
		public ConsoleLogger(Level level, bool writeTimestamp)
		{
			Level = level;
			WriteTimestamp = writeTimestamp;
		}
		
		public void Debug(string message)
		{
			// Debug text is written only when Level is exactly Debug; it then goes out at Medium
			// importance, which WriteToConsole passes because Debug is neither Minimal nor Normal.
			if(Level == Level.Debug)
				WriteToConsole(Importance.Medium, message);
		}

		public void Debug(string format, params object[] args)
		{
			// Formatting happens before the level check, so arguments are formatted even when the
			// message is dropped.
			Debug(string.Format(CultureInfo.CurrentCulture, format, args));
		}

		public void Debug(string category, string format, params object[] args)
		{
			Debug(string.Format(CultureInfo.CurrentCulture, "[{0}] {1}", category, LoggerBase.Format(format, args)));
		}
		public void Information(string category, string message)
		{
			Information(Importance.Medium, category, message);
		}

		public void Information(string category, string format, params object[] args)
		{
			Information(Importance.Medium, category, string.Format(CultureInfo.CurrentCulture, format, args));			
		}
		public void Information(Importance importance, string category, string message)
		{
			WriteToConsole(importance, string.Format(CultureInfo.CurrentCulture, "[{0}] {1}", category, message));
		}

		public void Information(Importance importance, string category, string format, params object[] args)
		{
			Information(importance, category, string.Format(CultureInfo.CurrentCulture, format, args));			
		}
		public void Warning(string category, string message)
		{
			Warning(Importance.Medium, category, message);
		}

		public void Warning(string category, string format, params object[] args)
		{
			Warning(Importance.Medium, category, string.Format(CultureInfo.CurrentCulture, format, args));
		}
		public void Warning(Importance importance, string category, string message)
		{
			WriteToConsole(importance, string.Format(CultureInfo.CurrentCulture, "[{0}] {1}", category, message));
		}

		public void Warning(Importance importance, string category, string format, params object[] args)
		{
			Warning(importance, category, string.Format(CultureInfo.CurrentCulture, format, args));			
		}
		public void Error(string category, string message)
		{
			Error(Importance.Medium, category, message);
		}

		public void Error(string category, string format, params object[] args)
		{
			Error(Importance.Medium, category, string.Format(CultureInfo.CurrentCulture, format, args));
		}
		public void Error(Importance importance, string category, string message)
		{
			WriteToConsole(importance, string.Format(CultureInfo.CurrentCulture, "[{0}] {1}", category, message));
		}

		public void Error(Importance importance, string category, string format, params object[] args)
		{
			Error(importance, category, string.Format(CultureInfo.CurrentCulture, format, args));
		}
		
		/// <summary>
		/// Fatal has no separate path: it goes through Error at High importance, so it is written
		/// even under Level.Minimal.
		/// </summary>
		public void Fatal(string category, string message)
		{
			Error(Importance.High, category, message);
		}

		public void Fatal(string category, string format, params object[] args)
		{
			Error(Importance.High, category, string.Format(CultureInfo.CurrentCulture, format, args));
		}
		
		/// <summary>
		/// Filters by comparing Importance values: Minimal keeps only High, Normal keeps Medium and
		/// High, and any other Level writes everything. For example, a Warning at Importance.Low is
		/// dropped under Normal (0 &lt; 1) but printed under Debug.
		/// </summary>
		private void WriteToConsole(Importance importance, string message)
		{
			if(Level == Level.Minimal)
			{
				if(importance < Importance.High)
					return;
			}
			else if(Level == Level.Normal)			
			{
				if(importance < Importance.Medium)
					return;
			}
			
			Console.WriteLine(message);
		}

		/// <inheritdoc />
		public void SetUp(LoggerSettings settings)
		{
			// nothing to do 
		}
	}
}
