namespace Continua.Modules.Builds
{
    using System;

    /// <summary>
    /// Sent when cleanup of a configuration begins. The caller can pass its StartedUtc to the
    /// completed message so both messages agree on the start time.
    /// </summary>
    public class CleanupStartedMessage : CleanupMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CleanupStartedMessage"/> class.
        /// </summary>
        /// <param name="configurationName">Name of the configuration being cleaned up.</param>
        /// <param name="projectName">Name of the configuration's project being cleaned up.</param>
        public CleanupStartedMessage(string configurationName, string projectName)
            : base(configurationName, projectName)
        {
            // The start time is taken in UTC when this message is built. Started is the same
            // instant in the server's local zone.
            this.StartedUtc = DateTime.UtcNow;
            this.Started = this.StartedUtc.ToLocalTime();
        }
    }
}
