using System;

namespace Continua.Modules.Builds.Common.Enums
{
    /// <summary>
    /// Indicates when a stage should be requeued to retry.
    /// </summary>
    [Flags]
    public enum StageRequeueEnabledEnum
    {
        /// <summary>
        /// Don't requeue the stage.
        /// </summary>
        Never = 0,
        /// <summary>
        /// If the stage fails, retry it.
        /// </summary>
        OnFailure = 1 << 0,
        /// <summary>
        /// If a stage succeeds, retry it.
        /// </summary>
        OnSuccess = 1 << 1,
        /// <summary>
        /// If a stage succeeds with warnings, retry it.
        /// </summary>
        OnWarnings = 1 << 2,
        /// <summary>
        /// Always requeue the stage.
        /// </summary>
        Always = OnFailure | OnWarnings | OnSuccess
    }
}
