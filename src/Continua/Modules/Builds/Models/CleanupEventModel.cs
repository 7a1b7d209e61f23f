using System;
using System.Collections.Generic;
using System.ComponentModel;

using Continua.API.Notifications;
using Continua.NotificationHandler.Models;
using Continua.Common.PrivateMessages;

namespace Continua.Modules.Builds.Models
{
    /// <summary>
    /// Base model for cleanup events
    /// </summary>
    public abstract class CleanupEventModel : NotificationModel, INotificationModel
    {
        /// <smcontentdesigner>
        /// The name of this type of cleanup event
        /// </smcontentdesigner>
        [Description("Notification name")]
        public abstract string Name { get; }

        /// <smcontentdesigner>
        /// Subject headline of this type of cleanup event email
        /// </smcontentdesigner>
        [Description("Notification subject")]
        public abstract string Subject { get; }

        /// <smcontentdesigner>
        /// Notification Type
        /// </smcontentdesigner>
        [Description("Notification type")]
        public abstract NotificationEventType NotificationType { get; }

        /// <summary>
        /// Creates a new instance of <see cref="CleanupEventModel"/>
        /// </summary>
        public CleanupEventModel()
        {
            // Set once here and exposed without a setter, so the list is never null and callers
            // add to it rather than replace it.
            RestrictToUsers = new List<Guid>();
        }

        /// <summary>
        /// Creates a new instance of <see cref="CleanupEventModel"/>
        /// </summary>
        public CleanupEventModel(CleanupMessage message) : this()
        {
            // Every field read from the message assumes it is not null; a null message throws
            // here.
            StartedUtc = message.StartedUtc;
            Started = message.Started;
            // Null names become empty so the scope checks and subject text never meet null.
            ConfigurationName = message.ConfigurationName ?? string.Empty;
            ProjectName = message.ProjectName ?? string.Empty;
            // Project emptiness is checked first, so a configuration name with no project still
            // counts as Global.
            Scope = string.IsNullOrWhiteSpace(ProjectName) ? "Global" : string.IsNullOrWhiteSpace(ConfigurationName) ? "Project" : "Configuration";
            // Same rules as Scope; e.g. project "Web" with no configuration gives "for all
            // configurations in project 'Web'".
            ScopeDescription = string.IsNullOrWhiteSpace(ProjectName) ? "for all configurations" : string.IsNullOrWhiteSpace(ConfigurationName) ? "for all configurations in project '" + ProjectName + "'" : "for configuration " + ConfigurationName;
            Aborted = message.Aborted;
        }

        /// <summary>
        /// Gets or sets the cleanup start date time
        /// </summary>
        /// <remarks>UTC</remarks>
        [Description("Cleanup start date time (UTC)")]
        public DateTime StartedUtc { get; set; }

        /// <summary>
        /// Gets or sets the cleanup start date time
        /// </summary>
        /// <remarks>Local time</remarks>
        [Description("Cleanup start date time (Local)")]
        public DateTime Started { get; set; }

        /// <summary>
        /// The name of the configuration that the cleanup is limited to
        /// </summary>
        [Description("Name of configuration that cleanup is limited to")]
        public string ConfigurationName { get; set; }

        /// <summary>
        /// The name of the project that the cleanup is limited to
        /// </summary>
        [Description("Name of project that cleanup is limited to")]
        public string ProjectName { get; set; }

        /// <summary>
        /// Gets the scope of the cleanup
        /// </summary>
        [Description("The scope of the cleanup is limited to")]
        public string Scope { get; set; }

        /// <summary>
        /// Gets the scope description of the cleanup shown in notification subject
        /// </summary>
        [Description("Full description of the scope of the cleanup is limited to")]
        public string ScopeDescription { get; set; }

        /// <summary>
        /// Specifies the message type
        /// </summary>
        [Description("Message type")]
        public PrivateMessageType MessageType { get; set; }

        /// <summary>
        /// A list of users to restrict notification to
        /// </summary>
        public IList<Guid> RestrictToUsers { get; }

        /// <summary>
        /// Flag to indicate whether the cleanup was aborted due to an unexpected error
        /// </summary>
        [Description("True if cleanup was aborted due to unhandled error")]
        public bool Aborted { get; set; }
    }
}
