/*
 * Notification model for a queued build: passes the host URL, build, variables and originating
 * build to the base model and only supplies the queued name and event type.
 */
using Continua.API.Notifications;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System.Collections.Generic;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildQueuedModel : BuildNotificationModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BuildQueuedModel(string hostUrl = null, BuildDTO build = null, List<VariableDTO> variables = null, BuildDTO startedFromBuild = null) : base(hostUrl, build, variables, startedFromBuild)
        {
        }

        /// <summary>
        /// Name is read from Resources on each access, not from the build.
        /// </summary>
        public override string Name => Resources.Build_Queued;

        /// <summary>
        /// The Notification type
        /// </summary>
        public override NotificationEventType NotificationType => NotificationEventType.BuildQueued;
    }
}
