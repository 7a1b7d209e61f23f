using Microsoft.Build.Framework;

namespace Continua.Modules.Builds.MSBuild
{
	/// <summary>
	/// Null Logger.
	/// </summary>
	public class NullLogger : Logger
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public NullLogger()
		{
		}

		/// <summary>
		/// Handler for BuildStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void BuildStartedHandler(object sender, BuildStartedEventArgs args)
		{
		}

		/// <summary>
		/// Handler for BuildFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void BuildFinishedHandler(object sender, BuildFinishedEventArgs args)
		{
		}

		/// <summary>
		/// Handler for ProjectStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void ProjectStartedHandler(object sender, ProjectStartedEventArgs args)
		{
		}

		/// <summary>
		/// Handler for ProjectFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void ProjectFinishedHandler(object sender, ProjectFinishedEventArgs args)
		{
		}

		/// <summary>
		/// Handler for TargetStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void TargetStartedHandler(object sender, TargetStartedEventArgs args)
		{
		}

		/// <summary>
		/// Handler for TargetFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void TargetFinishedHandler(object sender, TargetFinishedEventArgs args)
		{
		}

		/// <summary>
		/// Handler for TaskStarted event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void TaskStartedHandler(object sender, TaskStartedEventArgs args)
		{
		}

		/// <summary>
		/// Handler for TaskFinished event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void TaskFinishedHandler(object sender, TaskFinishedEventArgs args)
		{
		}

		/// <summary>
		/// Handler for error event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void ErrorHandler(object sender, BuildErrorEventArgs args)
		{
		}

		/// <summary>
		/// Handler for warning event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void WarningHandler(object sender, BuildWarningEventArgs args)
		{
		}

		/// <summary>
		/// Handler for message event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void MessageHandler(object sender, BuildMessageEventArgs args)
		{
		}

		/// <summary>
		/// Handler for custom event.
		/// </summary>
		/// <param name="sender">Event sender</param>
		/// <param name="args">Event arguments</param>
		protected override void CustomEventHandler(object sender, CustomBuildEventArgs args)
		{
		}
	}
}
