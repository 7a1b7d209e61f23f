using Microsoft.Build.Framework;

using System;
using System.Collections.Generic;

namespace Continua.Modules.Builds.MSBuild
{
	/// <summary>
	/// The serial console logger shows all output generated during a build in a serial manner. No attempt is made to correlate
	/// information with projects, nor to reorder it.
	///
	/// Required verbosity controls what information is shown at log time. Project and target headers that were not
	/// shown are written once an error, warning or message needs them. The summary is reported only if it contains
	/// errors or warnings.
	/// </summary>
	public class SerialLogger : Logger
	{
		/// <summary>
		/// Logging stack
		/// </summary>
		private readonly Stack<Frame> _frameStack;

		/// <summary>
		/// Constructor.
		/// </summary>
		public SerialLogger()
		{
			// The top of the stack is the innermost open project or target. Frame is a struct, so
			// Peek returns a copy, and any change must be made by pop, modify, push.
			_frameStack = new Stack<Frame>();
		}

		/// <summary>
		/// Handler for BuildStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void BuildStartedHandler(object sender, BuildStartedEventArgs args)
		{
			// No action needed here since we already report build started event in our BuildStarted base handler.
		}

		/// <summary>
		/// Handler for BuildFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void BuildFinishedHandler(object sender, BuildFinishedEventArgs args)
		{
			// Output the performance summary to the log
			if (ShowPerfSummary)
			{
				WritePerfSummary();
			}

			// The build message closes the build group. Its status comes from the success flag
			// that the base handler set before calling this method.
			if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
			{
				// Output the 'Build succeeded.' or ' Build failed.' message to the log.
				Write(MessageTag.Message, String.Empty);
				Write(MessageTag.BuildFinished, args.Message);
			}

			// Output the Errors and Warnings summary
			if (ShowSummary)
			{
				WriteErrorWarningSummary();

				// The (string)null cast selects the two-argument overload, which writes nothing
				// for null.
				if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
				{
					// Output the number of Warnings and Errors.
					Write(MessageTag.BuildFinished, (string)null);
					Write(MessageTag.BuildFinished, "{0} Warning(s)", BuildWarningList.Count);
					Write(MessageTag.BuildFinished, "{0} Error(s)", BuildErrorList.Count);
				}
			}

			// Metrics are written at every verbosity, including Quiet, and before the base handler
			// clears the lists.
			WriteMetric("Compiler", "Warning", BuildWarningList.Count);
			WriteMetric("Compiler", "Error", BuildErrorList.Count);

			if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
			{
				// Output the build time.
				var elapsedTime = args.Timestamp - this.BuildStartTime;
				Write(MessageTag.Message, String.Empty);
				// Example: 1 h 2 min 3.457 s prints as 01:02:03.45.
				Write(MessageTag.BuildFinished, "Time Elapsed {0}", Utilities.FormatTimeSpan(elapsedTime));
			}
		}

		/// <summary>
		/// Handler for ProjectStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void ProjectStartedHandler(object sender, ProjectStartedEventArgs args)
		{
			// The parent is read before Push, because arguments are evaluated first, so it names
			// the enclosing frame. Below Normal, the frame stays undisplayed until an error,
			// warning or message needs its header.
			if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
			{
				// Show any deferred messages.
				ShowDefferedMessages();

				// Push a new project frame on the stack.
				_frameStack.Push(new Frame(FrameType.Project, args.ProjectFile, args.TargetNames, null, GetCurrentlyBuildProjectFile()));

				// Output the project build information.
				WriteProjectStarted();
			}
			else
			{
				// Since we are not logging we only push the frame on the stack;
				// it is displayed later if needed.
				_frameStack.Push(new Frame(FrameType.Project, args.ProjectFile, args.TargetNames, null, GetCurrentlyBuildProjectFile()));
			}
		}

		/// <summary>
		/// Handler for ProjectFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void ProjectFinishedHandler(object sender, ProjectFinishedEventArgs args)
		{
			// Write the project finished message only if there was a warning or an error,
			// or the verbosity is at least detailed.
			if (_frameStack.Peek().HasErrorsOrWarnings || IsVerbosityAtLeast(LoggerVerbosity.Detailed))
			{
				// The project frame is popped whether or not anything is written, keeping the
				// stack balanced with ProjectStarted. Its flag is set directly by errors or passed
				// up from finished targets.
				MessageTag tag = _frameStack.Peek().HasErrorsOrWarnings ? MessageTag.ProjectError : MessageTag.ProjectEnd;
				if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
				{
					// Below Normal, a project with errors writes only its message, with no blank
					// line.
					Write(tag, String.Empty);
				}

				Write(tag, args.Message);
			}

			// Pop a frame before returning.
			_frameStack.Pop();
		}

		/// <summary>
		/// Handler for targetStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void TargetStartedHandler(object sender, TargetStartedEventArgs args)
		{
			// Pushed at every verbosity so that the pop in TargetFinished always matches.
			_frameStack.Push(new Frame(FrameType.Target, args.TargetName, null, args.TargetFile, GetCurrentlyBuildProjectFile()));
			if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
			{
				WriteTargetStarted();
			}
		}

		/// <summary>
		/// Handler for TargetFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void TargetFinishedHandler(object sender, TargetFinishedEventArgs args)
		{
			bool errorsOrWarnings = _frameStack.Peek().HasErrorsOrWarnings;
			MessageTag tag = errorsOrWarnings ? MessageTag.TargetError : MessageTag.TargetEnd;
			// With errors or warnings, the finish line shows from Normal; otherwise only at
			// Diagnostic.
			if ((errorsOrWarnings && IsVerbosityAtLeast(LoggerVerbosity.Normal)) || IsVerbosityAtLeast(LoggerVerbosity.Diagnostic))
			{
				Write(tag, args.Message);
			}

			Frame frame = _frameStack.Pop();
			// A target whose header was written also gets an endgroup with an empty name.
			if (frame.Displayed)
			{
				Write(MessageTag.TargetEnd, String.Empty);
			}

			// Pass the error or warning state on to the enclosing frame.
			if (errorsOrWarnings)
			{
				// After the pop, the top is the enclosing frame, so the flag climbs one level per
				// finished target.
				SetErrorsOrWarningsOnCurrentFrame();
			}
		}

		/// <summary>
		/// Handler for TaskStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void TaskStartedHandler(object sender, TaskStartedEventArgs args)
		{
			// Output the task information only when the verbosity is Detailed or Diagnostic.
			if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
			{
				Write(MessageTag.TaskStart, args.Message);
			}
		}

		/// <summary>
		/// Handler for TaskFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void TaskFinishedHandler(object sender, TaskFinishedEventArgs args)
		{
			// For detailed verbosity level print out the task information, tagged by whether
			// the task succeeded.
			MessageTag tag = args.Succeeded ? MessageTag.TaskEnd : MessageTag.TaskError;
			// A failed task closes its group with error status instead of success.
			if (IsVerbosityAtLeast(LoggerVerbosity.Detailed))
			{
				Write(tag, args.Message);
			}
		}

		/// <summary>
		/// Handler for error event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void ErrorHandler(object sender, BuildErrorEventArgs args)
		{
			// Errors are written at every verbosity. The frame is marked and the missing headers
			// are written first, so the error appears under its project and target.
			this.BuildErrorList.Add(args);
			SetErrorsOrWarningsOnCurrentFrame();
			ShowDefferedMessages();
			Write(MessageTag.Error, this.FormatErrorEvent(args));
		}

		/// <summary>
		/// Handler for warning event
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void WarningHandler(object sender, BuildWarningEventArgs args)
		{
			this.BuildWarningList.Add(args);
			SetErrorsOrWarningsOnCurrentFrame();
			ShowDefferedMessages();
			Write(MessageTag.Warning, this.FormatWarningEvent(args));
		}

		/// <summary>
		/// Handler for message event
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void MessageHandler(object sender, BuildMessageEventArgs args)
		{
			// High shows from Minimal, Normal from Normal, Low from Detailed. Quiet shows none of
			// them.
			if ((args.Importance == MessageImportance.Low && IsVerbosityAtLeast(LoggerVerbosity.Detailed))
				|| (args.Importance == MessageImportance.Normal && IsVerbosityAtLeast(LoggerVerbosity.Normal))
				|| (args.Importance == MessageImportance.High && IsVerbosityAtLeast(LoggerVerbosity.Minimal)))
			{
				ShowDefferedMessages();
				Write(MessageTag.Message, args.Message);
			}
		}

		/// <summary>
		/// Handler for Custom events
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void CustomEventHandler(object sender, CustomBuildEventArgs args)
		{
			// Output the task information only when the verbosity is Detailed or Diagnostic.
			if (IsVerbosityAtLeast(LoggerVerbosity.Detailed) && null != args.Message)
			{
				ShowDefferedMessages();
				Write(MessageTag.Message, args.Message);
			}
		}

		/// <summary>
		/// This function writes out the project information and takes care of the case
		/// where the parent project information was not written because of the defered
		/// messages.
		/// </summary>
		private void WriteProjectStarted()
		{
			// Fetch the project info from the toppost frame
			Frame frame = _frameStack.Pop();
			// Pop, set, push is needed because the frame is a struct; setting Displayed on a Peek
			// copy would be lost.
			frame.Displayed = true;

			// Push it back on the stack
			_frameStack.Push(frame);

			// A null parent means the stack was empty when the project started. Examples: Project
			// "a.proj" (Build target(s)): and Project "b.sln" is building "a.proj" (default
			// targets):.
			if (frame.ParentProjectFile == null)
			{
				// P2P call
				if (string.IsNullOrEmpty(frame.TargetNames))
				{
					Write(MessageTag.ProjectStart, "Project \"{0}\" (default targets):", frame.ID);
				}
				else
				{
					Write(MessageTag.ProjectStart, "Project \"{0}\" ({1} target(s)):", frame.ID, frame.TargetNames);
				}
			}
			else if (string.IsNullOrEmpty(frame.TargetNames))
			{
				Write(MessageTag.ProjectStart, "Project \"{0}\" is building \"{1}\" (default targets):", frame.ParentProjectFile, frame.ID);
			}
			else
			{
				Write(MessageTag.ProjectStart, "Project \"{0}\" is building \"{1}\" ({2} target(s)):", frame.ParentProjectFile, frame.ID, frame.TargetNames);
			}

			Write(MessageTag.Message, String.Empty);
		}

		/// <summary>
		/// Returns the project file that is currently being built. If no projects
		/// are being built then it returns null
		/// </summary>
		private string GetCurrentlyBuildProjectFile()
		{
			// For a target, the current project is the target's parent; for a project, it is the
			// frame's own file.
			if (_frameStack.Count > 0)
			{
				Frame frame = _frameStack.Peek();
				if (frame.Type == FrameType.Target)
				{
					return frame.ParentProjectFile;
				}
				else
				{
					return frame.ID;
				}
			}

			return null;
		}

		/// <summary>
		/// This function goes through the entire stack and displays all the frames that
		/// are marked as not displayed.
		/// </summary>
		private void ShowDefferedMessages()
		{
			if (_frameStack.Count <= 0)
			{
				return;
			}

			// This relies on frames being displayed from the bottom up, so a displayed top implies
			// displayed parents.
			if (_frameStack.Peek().Displayed)
			{
				// Topmost frame has been displayed already, indiciating that
				// all the parent frames have also been displayed already
				// Do nothing
				return;
			}

			// Popping before the recursive call prints the outermost missing headers first. The
			// frame goes back before writing, because the Write*Started methods act on the top
			// frame.
			Frame currentFrame = _frameStack.Pop();

			// Find all the parent frames that are not displayed.
			ShowDefferedMessages();

			// Push back the frames.
			_frameStack.Push(currentFrame);

			switch (currentFrame.Type)
			{
				case FrameType.Project:
					WriteProjectStarted();
					break;
				case FrameType.Target:
					// Below Normal, a target frame stays undisplayed, so later calls pass through
					// it again, stopping at the first displayed project.
					if (IsVerbosityAtLeast(LoggerVerbosity.Normal))
					{
						WriteTargetStarted();
					}
					break;
				default:
					break;
			}
		}

		/// <summary>
		/// Writes a target started line
		/// </summary>
		private void WriteTargetStarted()
		{
			// Print the target file only for diagnostic mode.
			Frame frame = _frameStack.Pop();
			frame.Displayed = true;
			_frameStack.Push(frame);
			// Only Diagnostic, exactly, adds the target file.
			if (Verbosity == LoggerVerbosity.Diagnostic)
			{
				Write(MessageTag.TargetStart, "Target \"{0}\" in file \"{1}\":", frame.ID, frame.File);
			}
			else
			{
				Write(MessageTag.TargetStart, "Target {0}:", frame.ID);
			}
		}

		/// <summary>
		/// This method sets that there was an errors or warnings on the current frame.
		///  it Returns without doing anything if there are no frames.
		/// </summary>
		private void SetErrorsOrWarningsOnCurrentFrame()
		{
			if (_frameStack.Count <= 0)
			{
				return;
			}

			// Same pop, set, push as above, since the frame is a struct.
			Frame top = _frameStack.Pop();
			top.HasErrorsOrWarnings = true;
			_frameStack.Push(top);
		}

		private enum FrameType
		{
			Project,
			Target,
		}

		/// <summary>
		/// Value type: copies from Peek or Pop are independent, so the stack holds the only current
		/// state.
		/// </summary>
		private struct Frame
		{
			public Frame(FrameType type, string id, string targets, string fileOfTarget, string parentProject)
				: this()
			{
				this.Type = type;
				this.Displayed = false;
				this.ID = id;
				this.TargetNames = targets;
				this.File = fileOfTarget;
				this.HasErrorsOrWarnings = false;
				this.ParentProjectFile = parentProject;
			}

			public FrameType Type { get; }

			public bool Displayed { get; set; }

			public string ID { get; }

			public string ParentProjectFile { get; }

			public string TargetNames { get; }

			public string File { get; }

			public bool HasErrorsOrWarnings { get; set; }
		}
	}
}
