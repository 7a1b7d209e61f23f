/*
 * Notification model for a started build: forwards the host URL, build, variables and originating
 * build to the base model and supplies only the started name and event type.
 */
using Continua.API.Notifications;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System.Collections.Generic;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildStartedModel : BuildNotificationModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BuildStartedModel(string hostUrl = null, BuildDTO build = null, List<VariableDTO> variables = null, BuildDTO startedFromBuild = null) : base(hostUrl, build, variables, startedFromBuild)
        {
        }

        /// <summary>
        /// Name is read from Resources on each access, not from the build passed in.
        /// </summary>
        public override string Name => Resources.Build_Started;

        /// <summary>
        /// The Notification type
        /// </summary>
        public override NotificationEventType NotificationType => NotificationEventType.BuildStarted;
    }
}
