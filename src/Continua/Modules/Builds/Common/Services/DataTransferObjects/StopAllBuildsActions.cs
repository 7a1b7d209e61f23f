namespace Continua.Modules.Builds.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Actions which are supported for stopping builds.
    /// </summary>
    public enum StopAllBuildsActions
    {
        /// <summary>
        /// Stop all builds.
        /// </summary>
        StopAll, 

        /// <summary>
        /// Stop only builds pending promotion.
        /// </summary>
        StopOnlyPendingPromotion,

        /// <summary>
        /// Stop only running builds.
        /// </summary>
        StopOnlyRunning,
        /// <summary>
        /// Stop queued, queuing and running builds.
        /// </summary>
        StopQueuedQueuingAndRunning
    }
}
