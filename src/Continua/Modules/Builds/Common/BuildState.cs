/*
 * Lists build and stage states as an enum whose members carry explicit, distinct integer values
 * from 0 to 57, mixing build-level, stage-level and unprefixed states in one numbering.
 */
namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Defines the state of a build.
    /// </summary>
    public enum BuildState
    {
        /// <summary>
        /// Values are explicit and not in lifecycle order; later states were appended with new
        /// numbers, so existing numbers must not be renumbered if they are stored or sent across
        /// the wire.
        /// </summary>
        BuildInitialising                = 0,
        BuildQueued                      = 1,
        BuildStarting                    = 2,
        BuildStarted                     = 3,
        /// <summary>
        /// Stage states begin here and run through 12, and build outcome states resume at 13, so
        /// neither group fills one contiguous range.
        /// </summary>
        StageNotRun                      = 4,
        StageAwaitingAgent               = 5,
        StageReady                       = 6,
        StageExecuting                   = 7,
        StageCompleted                   = 8,
        StageFailed                      = 9,
        StageError                       = 10,
        StageStopped                     = 11,
        StagePendingPromotion            = 12,
        BuildCompleted                   = 13,
        BuildFailed                      = 14,
        BuildError                       = 15,
        BuildStopping                    = 16,
        BuildStoppedByUser               = 17,
        BuildDiscarded                   = 18,
        /// <summary>
        /// Stage and build states interleave again from 19, so classifying a state by numeric range
        /// rather than by member would misplace values such as 19, 20 and 22.
        /// </summary>
        StageAwaitingLicence             = 19,
        StageInitialising                = 20,
        BuildAwaitingQueueConditions     = 21,
        StageQueuedAfterPromotion        = 22,
        BuildCompleting                  = 23,
        BuildCancellingPromotion         = 24,
        BuildAwaitingSharedResources     = 25,
        StageRequeued                    = 26,
        /// <summary>
        /// Unknown is 27, not zero, so an uninitialised or default BuildState reads as
        /// BuildInitialising rather than Unknown.
        /// </summary>
        Unknown                          = 27,
        /// <summary>
        /// From 28 onwards the names carry no Build or Stage prefix, so the prefix alone cannot
        /// tell which level a value applies to.
        /// </summary>
        PausedNoMatchingLicenseFeature   = 28,
        PendingDelete                    = 29,
        Restarted                        = 30,
        Resumed                          = 31,
        Superceded                       = 32,
        Superceding                      = 33,
        Uploading                        = 34,
        WaitingForDependencies           = 35,
        WaitingForSnapshotDependencies   = 36,
        WaitingForVcsCheckout            = 37,
        Initialized                      = 38,
        Unstable                         = 39,
        Incomplete                       = 40,
        Warning                          = 41,
        Pending                          = 42,
        WaitingForQuietPeriod            = 43,
        WaitingForPromotion              = 44,
        ExecutionDidNotComplete          = 45,
        Staging                          = 46,
        Scheduled                        = 47,
        Finished                         = 48,
        BuildingPreview                  = 49,
        Finishing                        = 50,
        Promoting                        = 51,
        Promoted                         = 52,
        ExecutedSuccessfully             = 53,
        CancelComplete                   = 54,
        CancelFailed                     = 55,
        ExecutionFailed                  = 56,
        /// <summary>
        /// Parked, at 57, is the largest value; casting any integer above it, or below zero, still
        /// compiles and yields an unnamed BuildState.
        /// </summary>
        Parked                           = 57,
    }
}
