namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// The available build states that are returned from the CCTray endpoint
    /// </summary>
    public enum CCTrayLastBuildStatus
    {
        /// <summary>
        /// Build Succeded
        /// </summary>
        Success,

        /// <summary>
        /// Failed
        /// </summary>
        Failure,

        /// <summary>
        /// System exception occured while trying to build
        /// </summary>
        Exception,

        /// <summary>
        /// No build has run yet
        /// </summary>
        Unknown
    }
}
