using System;

namespace Continua.Common.Enums {

    /// <summary>
    /// Defines how to restrict who can manage subscription.
    /// </summary>
    [Flags]
    public enum SubscriptionUserRestriction {

        /// <summary>
        /// Indicates that no messages will be sent.
        /// </summary>
        None = 0,

        /// <summary>
        /// Indicates that only the committer of the latest triggering change-set will be subscribed.
        /// </summary>
        LatestChangesetCommitter = 1,

        /// <summary>
        /// Indicates that only the committers of the any triggering change-set will be subscribed.
        /// </summary>
        TriggeringChangesetCommitter = 2,

        /// <summary>
        /// Indicates that only the committers of the same repository as any triggering change-set will be subscribed.
        /// </summary>
        TriggeringRepositoryChangesetCommitters = 4,

        /// <summary>
        /// Indicates that all committers of a triggering build be subscribed.
        /// </summary>
        AllChangesetCommitters = 8,

        /// <summary>
        /// Indicates that only the user who triggered the build will be subscribed. This is the default state.
        /// </summary>
        UserManuallyStartedBy = 16,

        /// <summary>
        /// The bitwise OR combination of <see cref="LatestChangesetCommitter"/>,  
        /// <see cref="TriggeringChangesetCommitter"/>, 
        /// <see cref="TriggeringRepositoryChangesetCommitters"/>, 
        /// <see cref="AllChangesetCommitters"/> and <see cref="UserManuallyStartedBy"/>.
        /// </summary>
        All = LatestChangesetCommitter | TriggeringChangesetCommitter |
            TriggeringRepositoryChangesetCommitters | AllChangesetCommitters |
            UserManuallyStartedBy
    }
}
