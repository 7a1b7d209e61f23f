using System;
using System.Collections.Generic;
using System.ComponentModel;

using Continua.API.Notifications;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.NotificationHandler.Models;
using Continua.DTO;
using Continua.Common.PrivateMessages;

namespace Continua.Modules.Builds.Models
{
    /// <smcontentdesigner>
    /// Send as a <see cref="NotificationModel"/> when a Configuration changes
    /// </smcontentdesigner>
    public class ConfigurationChangedModel : EntityChangedModel, INotificationModel
    {
        /// <smcontentdesigner>
        /// Configuration Updated
        /// </smcontentdesigner>
        [Description("Notification name")]
        public string Name => Resources.Configuration_Updated;

        /// <smcontentdesigner>
        /// Configuration Name
        /// </smcontentdesigner>
        [Description("Configuration name")]
        public string DisplayName { get; set; }

        /// <smcontentdesigner>
        /// Configuration Description
        /// </smcontentdesigner>
        [Description("Configuration description")]
        public string Description { get; set; }

        /// <smcontentdesigner>
        /// Configuration ID
        /// </smcontentdesigner>
        [Description("Configuration ID")]
        public string ConfigId { get; set; }

        /// <smcontentdesigner>
        /// Configuration URL
        /// </smcontentdesigner>
        [Description("Configuration URL")]
        public string ConfigurationUrl { get; set; }

        /// <smcontentdesigner>
        /// Configuration URL (by ID)
        /// </smcontentdesigner>
        [Description("Configuration URL (by ID)")]
        public string ConfigurationUrlById { get; set; }

        /// <smcontentdesigner>
        /// Project URL
        /// </smcontentdesigner>
        [Description("Project URL")]
        public string ProjectUrl { get; set; }

        /// <smcontentdesigner>
        /// Configuration Build Project
        /// </smcontentdesigner>
        [Description("Configuration project")]
        public EntityDTO Project { get; set; }

        /// <summary>
        /// A list of users to restrict notification to
        /// </summary>
        public IList<Guid> RestrictToUsers { get; }

        /// <summary>
        /// Creates a new instance of <see cref="ConfigurationChangedModel"/>
        /// </summary>
        public ConfigurationChangedModel()
        {
            // Initialised once so the getter-only list is never null; callers add users to it.
            RestrictToUsers = new List<Guid>();
        }

        /// <summary>
        /// Creates a new instance of <see cref="ConfigurationChangedModel"/>
        /// </summary>
        public ConfigurationChangedModel(string hostUrl, ConfigurationChangedMessage msg, ConfigurationDTO configuration) : this()
        {
            // Stored as the enum's name text rather than its number.
            ChangeType = msg.Change.ToString();

            // Defaults so every text field is non-null even when the name, description or host URL
            // is missing.
            DisplayName = string.Empty;
            Description = string.Empty;
            ProjectUrl = string.Empty;
            ConfigurationUrl = string.Empty;
            ConfigurationUrlById = string.Empty;

            // Set before the null checks because Id is read directly, and a null configuration
            // throws here.
            ConfigId = configuration.Id.ToString();

            if (configuration.Name != null)
            {
                // Trimmed so stray spaces do not appear in the subject or in the name-based URL.
                DisplayName = configuration.Name.Trim();
            }

            if (configuration.Description != null)
            {
                Description = configuration.Description.Trim();
            }

            Project = configuration.Project;

            // Without a host the links stay empty rather than becoming relative paths.
            if (!string.IsNullOrEmpty(hostUrl))
            {
                // Project is dereferenced without a null check here, unlike in Subject, so a
                // configuration with no project throws when a host URL is given.
                ProjectUrl = $"{hostUrl}/{Project.Slug}/ci";
                ConfigurationUrl = $"{hostUrl}/{Project.Slug}/ci/configurations/view/{Uri.EscapeUriString(DisplayName.ToLower())}";
                // "N" format is 32 hex digits with no hyphens, so escaping leaves it unchanged and
                // this link keeps working after a rename.
                ConfigurationUrlById = $"{hostUrl}/{Project.Slug}/ci/configurations/view/{Uri.EscapeUriString(configuration.Id.ToString("N").ToLower())}";
            }

            MessageType = PrivateMessageType.Info;
        }

        /// <summary>
        /// Specifies the message type
        /// </summary>
        /// <smcontentdesigner>
        /// Message Type
        /// </smcontentdesigner>
        [Description("Message type")]
        public PrivateMessageType MessageType { get; set; }

        /// <smcontentdesigner include="Configuration Changed Event">SubjectDescription</smcontentdesigner>
        [Description("Notification subject")]
        public string Subject
        {
            get
            {
                // Falls back to empty so a missing project yields "Name: ':Build'" instead of
                // failing.
                string projectName = Project?.Name ?? string.Empty;
                return Name + ": '" + projectName + ":" + DisplayName + "'";
            }
        }

        /// <smcontentdesigner>
        /// Notification Type
        /// </smcontentdesigner>
        [Description("Notification type")]
        public NotificationEventType NotificationType => NotificationEventType.ConfigurationChanged;
    }
}
