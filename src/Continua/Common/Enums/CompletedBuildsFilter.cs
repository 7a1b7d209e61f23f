namespace Continua.Common.Enums {

    /// <summary>
    /// Enumerates options to filter completed builds.
    /// </summary>
    public enum CompletedBuildsFilter {

        /// <summary>
        /// Gets all completed builds.
        /// </summary>
        All,

        Latest = 1,

        /// <summary>
        /// Gets only successful builds.
        /// </summary>
        Successful = 2,

        /// <summary>
        /// Gets only failed builds.
        /// </summary>
        Failed,

        /// <summary>
        /// Gets only stopped builds.
        /// </summary>
        Stopped
    }
}
