using System;
using System.Collections.Generic;
using System.IO;

using Microsoft.Build.Framework;

namespace Continua.Modules.Builds.MSBuild
{
	/// <summary>
	/// Serves as the abstract base class for a logger.
	/// </summary>
	public abstract class Logger : ILogger
	{
		/// <summary>
		/// Text writer that is used for displaying the output.
		/// </summary>
		protected TextWriter _stdOut;

		/// <summary>
		/// Indicates whether the build succeeded.
		/// </summary>
		private bool _buildSucceeded;

		/// <summary>
		/// Handler for BuildStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void BuildStartedHandler(object sender, BuildStartedEventArgs args);

		/// <summary>
		/// Handler for BuildFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void BuildFinishedHandler(object sender, BuildFinishedEventArgs args);

		/// <summary>
		/// Handler for ProjectStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void ProjectStartedHandler(object sender, ProjectStartedEventArgs args);

		/// <summary>
		/// Handler for ProjectFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void ProjectFinishedHandler(object sender, ProjectFinishedEventArgs args);

		/// <summary>
		/// Handler for TargetStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void TargetStartedHandler(object sender, TargetStartedEventArgs args);

		/// <summary>
		/// Handler for TargetFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void TargetFinishedHandler(object sender, TargetFinishedEventArgs args);

		/// <summary>
		/// Handler for TaskStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void TaskStartedHandler(object sender, TaskStartedEventArgs args);

		/// <summary>
		/// Handler for TaskFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void TaskFinishedHandler(object sender, TaskFinishedEventArgs args);

		/// <summary>
		/// Handler for error event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void ErrorHandler(object sender, BuildErrorEventArgs args);

		/// <summary>
		/// Handler for warning event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void WarningHandler(object sender, BuildWarningEventArgs args);

		/// <summary>
		/// Handler for message event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void MessageHandler(object sender, BuildMessageEventArgs args);

		/// <summary>
		/// Handler for custom event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected abstract void CustomEventHandler(object sender, CustomBuildEventArgs args);

		/// <summary>
		/// Gets or sets the number of processors being used to build.
		/// </summary>
		protected int NumberOfProcessors { get; set; }

		/// <summary>
		/// Gets a value indicating whether to show the build summary.
		/// </summary>
		protected bool ShowSummary { get; private set; }

		/// <summary>
		/// Gets a value indicating whether to show the performance summary.
		/// </summary>
		protected bool ShowPerfSummary { get; private set; }

		/// <summary>
		/// Gets the build start time
		/// </summary>
		protected DateTime BuildStartTime { get; private set; }

		/// <summary>
		/// Contains a list of build errors raised so far.
		/// </summary>
		protected List<BuildErrorEventArgs> BuildErrorList { get; }

		/// <summary>
		/// Contains a list of build warnings raised so far.
		/// </summary>
		protected List<BuildWarningEventArgs> BuildWarningList { get; }

		/// <summary>
		/// Constructor.
		/// </summary>
		protected Logger()
		{
			// The writer is taken once here, so every tagged line goes to whatever standard output
			// was set when the logger was constructed.
			_stdOut = Console.Out;
			BuildErrorList = new List<BuildErrorEventArgs>();
			BuildWarningList = new List<BuildWarningEventArgs>();
		}

		/// <summary>
		/// Gets or sets the parameters passed to the logger.
		/// </summary>
		public string Parameters { get; set; }

		/// <summary>
		/// Gets or sets the <see cref="Microsoft.Build.Framework.LoggerVerbosity" /> of the logger. Used to decide how many messages to output to the
		/// log. Must be set before Initialize is called.
		/// </summary>
		public LoggerVerbosity Verbosity { get; set; }

		/// <summary>
		/// Register for events you are interested and set-up your data structures for recording event data.
		/// </summary>
		/// <param name="eventSource">
		/// Interface through which to receive events.
		/// </param>
		public void Initialize(IEventSource eventSource)
		{
			// These flags are fixed from Verbosity at this point, so Verbosity must be set first.
			// Per-event checks read Verbosity afresh each time.
			ShowSummary = IsVerbosityAtLeast(LoggerVerbosity.Normal);
			ShowPerfSummary = IsVerbosityAtLeast(LoggerVerbosity.Diagnostic);

			// A null source leaves the logger with no subscriptions, but the summary flags are
			// still set.
			if (eventSource != null)
			{
				// Build start and finish go through base handlers so the start time and success
				// flag are recorded before the derived handler runs. All other events go straight
				// to the abstract handlers.
				eventSource.BuildStarted += BuildStartedBaseHandler;
				eventSource.BuildFinished += BuildFinishedBaseHandler;
				eventSource.ProjectStarted += ProjectStartedHandler;
				eventSource.ProjectFinished += ProjectFinishedHandler;
				eventSource.TargetStarted += TargetStartedHandler;
				eventSource.TargetFinished += TargetFinishedHandler;
				eventSource.TaskStarted += TaskStartedHandler;
				eventSource.TaskFinished += TaskFinishedHandler;
				eventSource.ErrorRaised += ErrorHandler;
				eventSource.WarningRaised += WarningHandler;
				eventSource.MessageRaised += MessageHandler;
				eventSource.CustomEventRaised += CustomEventHandler;
			}
		}

		/// <summary>
		/// Build Started event
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		internal void BuildStartedBaseHandler(object sender, BuildStartedEventArgs args)
		{
			// Recorded before the derived handler so the elapsed time at build finish has a start.
			// If this event never arrives, it stays DateTime.MinValue.
			BuildStartTime = args.Timestamp;

			if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
			{
				Write(MessageTag.BuildStarted, "Build started {0}.", args.Timestamp);
			}

			BuildStartedHandler(sender, args);
		}

		/// <summary>
		/// Build Finished event
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		private void BuildFinishedBaseHandler(object sender, BuildFinishedEventArgs args)
		{
			// Must be set before the derived handler, because Write with BuildFinished reads it to
			// pick the endgroup status.
			_buildSucceeded = args.Succeeded;
			BuildFinishedHandler(sender, args);
			// Cleared only after the derived handler, so the summary and metrics it writes still
			// see this build's counts.
			BuildWarningList.Clear();
			BuildErrorList.Clear();
		}

		/// <summary>
		/// Escapes to a loggable format
		/// </summary>
		protected string EscapeString(string value)
		{
			// Only single quotes are escaped, since every value is wrapped in single quotes in the
			// tag: can't becomes can\'t.
			return value.Replace("'", @"\'");
		}

		/// <summary>
		/// Write writes a string to the log for a particular tag.
		/// </summary>
		/// <param name="tag">The tag to log.</param>
		/// <param name="message">The message to be written.</param>
		protected void Write(MessageTag tag, string message)
		{
			// If the string is null, don't do anything.
			if (message == null)
			{
				// Null writes nothing. An empty string still yields one empty line, a blank line
				// for Message.
				return;
			}

			// Trim any trailing white spaces.
			message = message.Trim();

			// Trim strips both ends. Splitting is only on Environment.NewLine, and each piece
			// becomes its own tagged line, so a two-line start message opens two groups.
			foreach (var line in message.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
			{
				// Now, based on the tag, write it
				// to the proper stream
				switch (tag)
				{
					case MessageTag.Message:
						_stdOut.WriteLine(line);
						break;
					case MessageTag.Warning:
						_stdOut.WriteLine("@@continua[message status='warning' value='{0}']", EscapeString(line));
						break;
					case MessageTag.Error:
						_stdOut.WriteLine("@@continua[message status='error' value='{0}']", EscapeString(line));
						break;
					case MessageTag.DisplayWarning:
						_stdOut.WriteLine("@@continua[message status='displaywarning' value='{0}']", EscapeString(line));
						break;
					case MessageTag.DisplayError:
						// Unlike Error, this carries ignoreErrors='true'. The summary uses it to
						// repeat errors already written with Error.
						_stdOut.WriteLine("@@continua[message status='displayerror' value='{0}' ignoreErrors='true']", EscapeString(line));
						break;
					case MessageTag.TaskStart:
					case MessageTag.TargetStart:
					case MessageTag.ProjectStart:
					case MessageTag.BuildStarted:
						_stdOut.WriteLine("@@continua[startgroup name='{0}']", EscapeString(line));
						break;
					case MessageTag.BuildFinished:
						// Before any BuildFinished event the flag is false, so this reports status
						// error.
						if (_buildSucceeded)
						{
							_stdOut.WriteLine("@@continua[endgroup name='{0}' status='success']", EscapeString(line));
						}
						else
						{
							_stdOut.WriteLine("@@continua[endgroup name='{0}' status='error']", EscapeString(line));
						}
						break;
					case MessageTag.ProjectEnd:
					case MessageTag.TaskEnd:
					case MessageTag.TargetEnd:
						_stdOut.WriteLine("@@continua[endgroup name='{0}' status='success']", EscapeString(line));
						break;
					case MessageTag.ProjectError:
					case MessageTag.TaskError:
					case MessageTag.TargetError:
						_stdOut.WriteLine("@@continua[endgroup name='{0}' status='error']", EscapeString(line));
						break;
					default:
						// Tags without a case, such as StatusEvent, go out as a plain message tag.
						_stdOut.WriteLine("@@continua[message value='{0}']", EscapeString(line));
						break;
				}
			}
		}

		/// <summary>
		/// Writes a string to the log using the format string and the arguments passed in.
		/// Emulates String.Format.
		/// </summary>
		protected void Write(MessageTag tag, string message, params object[] args)
		{
			// The message is a format string, so literal braces in it must be doubled. A null
			// format goes to String.Format, unlike the null check in the other overload.
			Write(tag, String.Format(message, args));
		}

		/// <summary>
		/// Writes a metric line.
		/// </summary>
		protected void WriteMetric(string category, string name, decimal value)
		{
			// The name is written before the category, although category is the first parameter.
			_stdOut.WriteLine("@@continua[metric name='{0}' category='{1}' value='{2}']", EscapeString(name), EscapeString(category), value);
		}

		/// <summary>
		/// Writes the performance summary to the log.
		/// </summary>
		protected void WritePerfSummary()
		{
		}

		/// <summary>
		/// Writes a list of errors and warnings during project build to the log.
		/// </summary>
		protected void WriteErrorWarningSummary()
		{
			// With no warnings and no errors, nothing is written, not even the blank separator.
			if (BuildWarningList.Count < 1 && BuildErrorList.Count < 1)
			{
				return;
			}

			Write(MessageTag.Message, String.Empty);

			// DISPLAY BUILD WARNINGS
			foreach (BuildWarningEventArgs warning in BuildWarningList)
			{
				// All warnings come before all errors; each list keeps the order in which events
				// were raised.
				Write(MessageTag.DisplayWarning, FormatWarningEvent(warning));
			}

			// DISPLAY BUILD ERRORS
			foreach (BuildErrorEventArgs error in BuildErrorList)
			{
				Write(MessageTag.DisplayError, FormatErrorEvent(error));
			}
		}

		/// <summary>
		/// Called at the end of a build to allow the logger to perform an clean-up activities.
		/// </summary>
		public void Shutdown()
		{
		}

		/// <summary>
		/// This function returns true if the verbosity level passed in is High enough for the level we logging at.
		/// </summary>
		/// <param name="checkVerbosity">
		/// The Verbosity level to check
		/// </param>
		/// <returns>true if should log.</returns>
		public bool IsVerbosityAtLeast(LoggerVerbosity checkVerbosity)
		{
			// This relies on the LoggerVerbosity order Quiet < Minimal < Normal < Detailed <
			// Diagnostic.
			return this.Verbosity >= checkVerbosity;
		}

		//
		// The following methods support formatting WarningEvents and ErrorEvents
		//

		/// <summary>
		/// Formats a warning for displaying on the console.
		/// </summary>
		protected string FormatWarningEvent(BuildWarningEventArgs e)
		{
			return FormatEvent("warning", e.Subcategory, e.Message, e.Code, e.File, e.LineNumber, e.EndLineNumber, e.ColumnNumber, e.EndColumnNumber, e.ThreadId);
		}

		/// <summary>
		/// Formats an error for displaying on the console.
		/// </summary>
		protected string FormatErrorEvent(BuildErrorEventArgs e)
		{
			return FormatEvent("error", e.Subcategory, e.Message, e.Code, e.File, e.LineNumber, e.EndLineNumber, e.ColumnNumber, e.EndColumnNumber, e.ThreadId);
		}

		/// <summary>
		/// Takes event argument information and constructs a string in the canonical format.
		/// </summary>
		private string FormatEvent(string category, string subcategory, string message, string code, string file, int lineNumber, int endLineNumber, int columnNumber, int endColumnNumber, int threadId)
		{
			// format event
			var logLine = new System.Text.StringBuilder();

			// Zero line, column or end values mean the value is absent. Example: file a.cs, line
			// 10, column 5, code CS0168 gives "a.cs(10,5): warning CS0168: msg". With no file it
			// gives "MSBUILD : warning CS0168: msg".
			if (string.IsNullOrEmpty(file))
			{
				logLine.Append("MSBUILD : ");
			}
			else
			{
				// The file goes in through a placeholder, so braces in values never disturb the
				// template. Literal braces added to the template itself would need doubling.
				logLine.Append("{1}");
				// File case
				if (lineNumber == 0)
				{
					logLine.Append(" : ");
				}
				else if (columnNumber == 0)
				{
					if (endLineNumber == 0)
					{
						logLine.Append("({2}): ");
					}
					else // range
					{
						logLine.Append("({2}-{7}): ");
					}
				}
				else if (endLineNumber == 0)
				{
					if (endColumnNumber == 0)
					{
						logLine.Append("({2},{3}): ");
					}
					else // range
					{
						logLine.Append("({2},{3}-{8}): ");
					}
				}
				else if (endColumnNumber == 0)
				{
					logLine.Append("({2}-{7},{3}): ");
				}
				else // range
				{
					// A full range uses commas only, for example "(10,5,12,8)".
					logLine.Append("({2},{3},{7},{8}): ");
				}
			}

			if (null != subcategory && 0 != subcategory.Length)
			{
				logLine.Append("{9} ");
			}

			logLine.Append("{4} ");

			// A null code gives "warning : msg". An empty code yields the same text.
			if (null == code)
			{
				logLine.Append(": ");
			}
			else
			{
				logLine.Append("{5}: ");
			}

			// Append error message
			if (null != message)
			{
				logLine.Append("{6}");
			}

			// It is possible that a message will have embedded CR\LF. When that's the case, we should
			// repeat the header for each line of text inside
			if (message is null)
			{
				// A null message becomes one empty line, so the header is still emitted once and
				// ends with ": ".
				message = String.Empty;
			}

			// A lone "\n" also splits. Each message line gets the full header repeated: "x\ny"
			// gives two headed lines.
			var newLines = new[] { "\r\n", "\n" };   // Check \r\n the first time for performance - it's more likely to occur

			var builder = new System.Text.StringBuilder();
			foreach (var errorLine in message.Split(newLines, StringSplitOptions.None))
			{
				// Formatting uses the current culture, so numbers in the header follow it.
				builder.AppendFormat(System.Globalization.CultureInfo.CurrentCulture, logLine.ToString(), threadId, file, lineNumber, columnNumber, category, code, errorLine, endLineNumber, endColumnNumber, subcategory);
				builder.AppendLine();
			}

			// Stripping the final line break avoids a blank last line. Write then splits the rest
			// into separate tagged lines.
			return builder.ToString().TrimEnd(new[] { '\r', '\n' });
		}
	}
}
