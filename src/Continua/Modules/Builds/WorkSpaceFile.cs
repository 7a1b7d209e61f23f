namespace Continua.Modules.Builds;

/// <summary>
/// The WorkspaceFile defines the file identification used when fetching files from the database or server workspace.
/// </summary>
public enum WorkspaceFile
{
	/// <summary>
	/// The File containing a Build's log.
	/// </summary>
	Log = 0,

	/// <summary>
	/// The File containing a Build's metrics.
	/// </summary>
	Metrics = 1,
}
