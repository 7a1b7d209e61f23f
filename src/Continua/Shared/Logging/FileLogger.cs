using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Continua.Shared.Logging
{
	/// <summary>
	/// Writes log lines to a file a day, named after the application, for example
	/// "Agent-20240131.log". Options, when set, is the folder for the files; otherwise they
	/// go to a Logs folder beside the program.
	/// </summary>
	[Serializable]
	public class FileLogger : LoggerBase
	{
		/// <summary>
		/// One lock for all file loggers of the process, so lines from several threads and
		/// loggers never interleave.
		/// </summary>
		private static readonly object _fileLock = new object();

		private IRollingFileNameProvider _fileNameProvider;

		public override void SetUp(LoggerSettings settings)
		{
			var folder = string.IsNullOrWhiteSpace(Options)
				? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")
				: Environment.ExpandEnvironmentVariables(Options.Trim());
			var name = string.IsNullOrEmpty(settings?.ApplicationName) ? "Log" : settings.ApplicationName;
			_fileNameProvider = new DateBasedRollingFileNameProvider(Path.Combine(folder, name + "-{0}.log"));
		}

		protected override void Write(string type, Importance importance, string category, string message)
		{
			// Null before SetUp: nothing is written then.
			var fileName = _fileNameProvider?.GetCurrent();
			if (fileName == null)
				return;

			var line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2,-11} {3}{4}{5}",
				DateTime.Now, Thread.CurrentThread.ManagedThreadId, type,
				string.IsNullOrEmpty(category) ? "" : "[" + category + "] ", message, Environment.NewLine);

			lock (_fileLock)
			{
				Directory.CreateDirectory(Path.GetDirectoryName(fileName));
				// Shared for reading and writing, so the file can be read, and written by another
				// process, while the logger runs.
				using (var stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
				using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
				{
					writer.Write(line);
				}
			}
		}
	}
}
