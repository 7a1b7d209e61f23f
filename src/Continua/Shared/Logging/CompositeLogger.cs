/*
 * Passes every ILogger call on, unchanged, to a fixed array of loggers in the order they were
 * given, so the single logger that Log holds can feed several sinks at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Logging
{
	/// <summary>
	/// Hands every message to each of its loggers, which filter it by their own levels.
	/// </summary>
	[Serializable]
	public class CompositeLogger : ILogger
	{
		private readonly ILogger[] _loggers;

		public CompositeLogger(IEnumerable<ILogger> loggers)
		{
			// ToArray copies the sequence once, so a lazy query is not re-run for each message,
			// and later changes to the source collection do not change who receives messages.
			_loggers = loggers.ToArray();
		}

		/// <summary>
		/// The most detailed level of the loggers; setting it sets every logger's level.
		/// </summary>
		public Level Level
		{
			// Level values run from Minimal 0 to Debug 3, so Max picks the most verbose: loggers
			// at Normal and Debug report Debug. The empty check matters because Max throws on an
			// empty sequence; an empty composite, like the one Log starts with, reports Minimal.
			get { return _loggers.Length == 0 ? Level.Minimal : _loggers.Max(x => x.Level); }
			set
			{
				foreach (var logger in _loggers)
					logger.Level = value;
			}
		}

		/// <summary>
		/// Kept only on the composite and never handed to the inner loggers, which each have their
		/// own Options.
		/// </summary>
		public string Options { get; set; }

		public void SetUp(LoggerSettings settings)
		{
			// Every inner logger gets the same settings object; for example, FileLogger builds its
			// file path from it.
			foreach (var logger in _loggers)
				logger.SetUp(settings);
		}

		public void Debug(string message)
		{
			// Nothing catches exceptions here, so a logger that throws stops the loggers after it
			// from getting that message.
			foreach (var logger in _loggers)
				logger.Debug(message);
		}

		public void Debug(string format, params object[] args)
		{
			// The format and arguments go on unformatted, so each logger applies its own level
			// check and formatting.
			foreach (var logger in _loggers)
				logger.Debug(format, args);
		}

		public void Debug(string category, string format, params object[] args)
		{
			foreach (var logger in _loggers)
				logger.Debug(category, format, args);
		}

		public void Information(string category, string message)
		{
			foreach (var logger in _loggers)
				logger.Information(category, message);
		}

		public void Information(string category, string format, params object[] args)
		{
			foreach (var logger in _loggers)
				logger.Information(category, format, args);
		}

		public void Information(Importance importance, string category, string message)
		{
			foreach (var logger in _loggers)
				logger.Information(importance, category, message);
		}

		public void Information(Importance importance, string category, string format, params object[] args)
		{
			foreach (var logger in _loggers)
				logger.Information(importance, category, format, args);
		}

		public void Warning(string category, string message)
		{
			foreach (var logger in _loggers)
				logger.Warning(category, message);
		}

		public void Warning(string category, string format, params object[] args)
		{
			foreach (var logger in _loggers)
				logger.Warning(category, format, args);
		}

		public void Warning(Importance importance, string category, string message)
		{
			foreach (var logger in _loggers)
				logger.Warning(importance, category, message);
		}

		public void Warning(Importance importance, string category, string format, params object[] args)
		{
			foreach (var logger in _loggers)
				logger.Warning(importance, category, format, args);
		}

		public void Error(string category, string message)
		{
			foreach (var logger in _loggers)
				logger.Error(category, message);
		}

		public void Error(string category, string format, params object[] args)
		{
			foreach (var logger in _loggers)
				logger.Error(category, format, args);
		}

		public void Error(Importance importance, string category, string message)
		{
			foreach (var logger in _loggers)
				logger.Error(importance, category, message);
		}

		public void Error(Importance importance, string category, string format, params object[] args)
		{
			foreach (var logger in _loggers)
				logger.Error(importance, category, format, args);
		}

		public void Fatal(string category, string message)
		{
			foreach (var logger in _loggers)
				logger.Fatal(category, message);
		}

		public void Fatal(string category, string format, params object[] args)
		{
			// Fatal calls are passed on like the rest; LoggerBase writes them at any Level.
			foreach (var logger in _loggers)
				logger.Fatal(category, format, args);
		}
	}
}
