/*
 * Lists subscribable notification events; with no explicit values, members number from zero in
 * declaration order, so reordering them changes their numbers.
 */
namespace Continua.API.Notifications
{
    /// <summary>
    /// The events users can subscribe to be notified of.
    /// </summary>
    public enum NotificationEventType
    {
        /// <summary>
        /// Undefined is 0, the default of an unassigned field of this enum.
        /// </summary>
        Undefined,
        BuildQueued,
        BuildInitialising,
        BuildStarted,
        BuildStageRequeued,
        BuildAwaitingPromotion,
        BuildPromoted,
        BuildPromotionCancelled,
        BuildSuccess,
        BuildFailed,
        BuildError,
        BuildStopped,
        BuildDiscarded,
        BuildBroken,
        BuildFixed,
        CleanupStarted,
        CleanupCompleted,
        ConfigurationChanged
    }
}
