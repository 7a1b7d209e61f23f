namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Defines the status of a build log database.
    /// </summary>
    public enum LogDatabaseStatus
    {
        /// <summary>
        /// The status of the build log database is unknown.
        /// </summary>
        Unknown,
        /// <summary>
        /// The build log database does not exist.
        /// </summary>
        Missing,
        /// <summary>
        /// The database is present, but does not match the expected structure.
        /// </summary>
        Legacy,
        /// <summary>
        /// The build log database exists.
        /// </summary>
        Exists
    }
}
