namespace Continua.Modules.Builds.Actions.Maven
{
	/// <summary>
	/// Maven checksum
	/// </summary>
	public enum MavenChecksum
	{
		/// <summary>
		/// Strict checksums
		/// </summary>
		StrictChecksums,
		/// <summary>
		/// Lax checksums
		/// </summary>
		LaxChecksums,
		/// <summary>
		/// No checksums (experimental)
		/// </summary>
		NoChecksums
	}

	/// <summary>
	/// Maven logging level
	/// </summary>
	public enum MavenLoggingLevel
	{
		/// <summary>
		/// Debug
		/// </summary>
		Debug,
		/// <summary>
		/// Normal
		/// </summary>
		Normal,
		/// <summary>
		/// Quiet
		/// </summary>
		Quiet
	}

	/// <summary>
	/// Maven snapshot updates
	/// </summary>
	public enum MavenUpdateSnapshots
	{
		/// <summary>
		/// Default (smart force snapshot refresh)
		/// </summary>
		Default,
		/// <summary>
		/// Don't update snapshots
		/// </summary>
		NoSnapshotsUpdate,
		/// <summary>
		/// Update snapshots
		/// </summary>
		UpdateSnapshots
	}
}
