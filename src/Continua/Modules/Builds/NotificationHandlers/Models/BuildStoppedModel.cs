using Continua.API.Notifications;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System.Collections.Generic;
using System.ComponentModel;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    /// <summary>
    /// This derives from the base notification model, not the completed-stages one. A stopped build
    /// therefore carries log messages but no artifacts, reports or stage selection.
    /// </summary>
    public class BuildStoppedModel : BuildNotificationModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BuildStoppedModel(string hostUrl = null, BuildDTO build = null, List<VariableDTO> variables = null, BuildDTO startedFromBuild = null) : base(hostUrl, build, variables, startedFromBuild)
        {
            // Without a build both lists are empty, not null. With a build they are the build's
            // own list instances, so changes made through this model show on the build.
            ErrorAndWarningLogMessages = build != null ? build.ErrorAndWarningLogMessages : new List<LogMessageDTO>();
            TailLogMessages = build != null ? build.TailLogMessages : new List<LogMessageDTO>();
        }

        /// <summary>
        /// Build Name
        /// </summary>
        public override string Name => Resources.Build_Stopped;

        /// <summary>
        /// A list of error and warning messages found in the build log
        /// </summary>
        [Description("List of error and warning messages in build log")]
        public IList<LogMessageDTO> ErrorAndWarningLogMessages { get; set; }

        /// <summary>
        /// A list of last fifty messages in the build log
        /// </summary>
        [Description("A last fifty messages in the build log")]
        public IList<LogMessageDTO> TailLogMessages { get; set; }

        /// <summary>
        /// The Notification type
        /// </summary>
        public override NotificationEventType NotificationType => NotificationEventType.BuildStopped;
    }
}
