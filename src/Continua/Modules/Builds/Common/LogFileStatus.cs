namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Defines the status of a build log file.
    /// </summary>
    public enum LogFileStatus
    {
        /// <summary>
        /// The status of the build log file is unknown.
        /// </summary>
        Unknown,
        /// <summary>
        /// The build log database does not exist.
        /// </summary>
        DatabaseMissing,
        /// <summary>
        /// The build log file does not exists.
        /// </summary>
        Missing,
        /// <summary>
        /// The build log file is being generated.
        /// </summary>
        Generating,
        /// <summary>
        /// The build log file generation process has timed out.
        /// </summary>
        GenerationTimedOut,
        /// <summary>
        /// The build log file generation process has errored.
        /// </summary>
        GenerationErrored,
        /// <summary>
        /// The build log file exists.
        /// </summary>
        Exists
    }
}
