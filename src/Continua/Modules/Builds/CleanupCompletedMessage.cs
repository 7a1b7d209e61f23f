namespace Continua.Modules.Builds
{
    using System;

    /// <summary>
    /// Sent when cleanup of a configuration finishes. It carries both start and completion times,
    /// so the duration can be taken from this message alone.
    /// </summary>
    public class CleanupCompletedMessage : CleanupMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CleanupCompletedMessage"/> class.
        /// </summary>
        /// <param name="configurationName">Name of the configuration being cleaned up.</param>
        /// <param name="projectName">Name of the configuration's project being cleaned up.</param>
        /// <param name="metrics">The cleanup metrics.</param>
        /// <param name="startDateTimeUtc">The date/time UTC information for when the cleanup indexing started.</param>
        public CleanupCompletedMessage(string configurationName, string projectName, CleanupMetrics metrics, DateTime startDateTimeUtc)
            : base(configurationName, projectName)
        {
            // The start time is supplied by the caller, usually taken from the matching started
            // message. It must already be UTC, because ToLocalTime treats an unspecified Kind as
            // UTC and a local Kind is left unchanged.
            this.StartedUtc = startDateTimeUtc;
            this.Started = startDateTimeUtc.ToLocalTime();
            // The completion time is taken when this message is built, not when cleanup work
            // actually ended.
            this.CompletedUtc = DateTime.UtcNow;
            this.Completed = this.CompletedUtc.ToLocalTime();
            this.Metrics = metrics;
        }

        /// <summary>
        /// Gets or sets the completed date/time in UTC.
        /// </summary>
        public DateTime CompletedUtc { get; set; }

        /// <summary>
        /// Gets or sets the completed date/time in server time zone.
        /// </summary>
        public DateTime Completed { get; set; }

        /// <summary>
        /// Gets or sets the metrics.
        /// </summary>
        public CleanupMetrics Metrics { get; set; }

        /// <summary>
        /// Gets or sets the error message.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
