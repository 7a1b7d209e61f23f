namespace Continua.Modules.Builds
{
    using System;
    using Shared.Messaging;

    /// <summary>
    /// Base for cleanup notices, naming the configuration and project that were cleaned. Start
    /// times stay at default(DateTime) unless a subclass or caller sets them.
    /// </summary>
    public class CleanupMessage : IMessage
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CleanupMessage"/> class.
        /// </summary>
        /// <param name="configurationName">Name of the configuration being cleaned up.</param>
        /// <param name="projectName">Name of the configuration's project being cleaned up.</param>
        public CleanupMessage(string configurationName, string projectName)
        {
            // Every message gets a new identifier, so two messages for the same configuration
            // never share an Id. Id has no setter, so it cannot be changed after construction.
            this.Id = Guid.NewGuid();

            this.ConfigurationName = configurationName;
            this.ProjectName = projectName;
        }

        /// <summary>
        /// Gets or sets the started date/time in UTC.
        /// </summary>
        public DateTime StartedUtc { get; set; }

        /// <summary>
        /// Gets or sets the started date/time in server time zone.
        /// </summary>
        public DateTime Started { get; set; }

        /// <summary>
        /// Gets or sets the name of the configuration which cleanup was initialised for.
        /// </summary>
        public string ConfigurationName { get; set; }

        /// <summary>
        /// Gets or sets the name of the project for which the configuration cleanup was initialised for.
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// Gets the message identifier.
        /// </summary>
        public Guid Id { get; }

        /// <summary>
        /// This stays false unless a caller sets it. Nothing here sets it.
        /// </summary>
        public bool Aborted { get; set; }
    }
}
