namespace Continua.Modules.Builds.MSBuild
{
	/// <summary>
	/// Provides message definitions for logging.
	/// </summary>
	public enum MessageTag
	{
		/// <summary>
		/// Standard message.
		/// </summary>
		Message = 0,

		/// <summary>
		/// Warning.
		/// </summary>
		Warning,

		/// <summary>
		/// Error.
		/// </summary>
		Error,

		/// <summary>
		/// Displayed warning.
		/// </summary>
		DisplayWarning,

		/// <summary>
		/// Displayed error.
		/// </summary>
		DisplayError,

		/// <summary>
		/// Task start.
		/// </summary>
		TaskStart,

		/// <summary>
		/// Target start.
		/// </summary>
		TargetStart,

		/// <summary>
		/// Project start.
		/// </summary>
		ProjectStart,

		/// <summary>
		/// Project end.
		/// </summary>
		ProjectEnd,

		/// <summary>
		/// Project error.
		/// </summary>
		ProjectError,

		/// <summary>
		/// Task error.
		/// </summary>
		TaskError,

		/// <summary>
		/// Task end.
		/// </summary>
		TaskEnd,

		/// <summary>
		/// Target end.
		/// </summary>
		TargetEnd,

		/// <summary>
		/// Target error.
		/// </summary>
		TargetError,

		/// <summary>
		/// Used to send information about the state of the logger
		/// </summary>
		StatusEvent,

		/// <summary>
		/// Build finished.
		/// </summary>
		BuildFinished,

		/// <summary>
		/// Build started.
		/// </summary>
		BuildStarted
	}
}
