namespace Continua.Modules.Builds.Common {
    /// <summary>
    /// Defines which days a repository poller should be disabled.
    /// </summary>
    public enum RepositoryDisabledDays {
        /// <summary>
        /// The repository poller should be disabled on all days.
        /// </summary>
        Everyday = 1,

        /// <summary>
        /// The repository poller should be disabled on Monday, Tuesday, Wednesday, Thursday or Friday.
        /// </summary>
        Weekdays = 2,

        /// <summary>
        /// The repository poller should be disabled on Saturday or Sunday,
        /// </summary>
        Weekends = 3,

        /// <summary>
        /// The repository poller should be disabled on Sunday.
        /// </summary>
        Sunday = 4,

        /// <summary>
        /// The repository poller should be disabled on Monday.
        /// </summary>
        Monday = 5,

        /// <summary>
        /// The repository poller should be disabled on Tuesday.
        /// </summary>
        Tuesday = 6,

        /// <summary>
        /// The repository poller should be disabled on Wednesday.
        /// </summary>
        Wednesday = 7,

        /// <summary>
        /// The repository poller should be disabled on Thursday.
        /// </summary>
        Thursday = 8,

        /// <summary>
        /// The repository poller should be disabled on Friday.
        /// </summary>
        Friday = 9,

        /// <summary>
        /// The repository poller should be disabled on Saturday.
        /// </summary>
        Saturday = 10,
    }
}
