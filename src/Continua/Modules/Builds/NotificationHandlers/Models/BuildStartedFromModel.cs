/*
 * Notification model for a build started from another build, holding a message type, a nested
 * started-from model, and requeue and trigger flags. The parameterized constructor passes null as
 * the base's started-from build.
 */
using Continua.API.Notifications;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Info;
using Continua.Variables.Common.DataTransferObjects;
using System.Collections.Generic;
using Continua.Common.PrivateMessages;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildStartedFromModel : BuildNotificationModel
    {
        public BuildStartedFromModel()
        {
        }

        public BuildStartedFromModel(string hostUrl, BuildDTO build, List<VariableDTO> variables) : base(hostUrl, build, variables, null)
        {
        }

        public string Name { get; }
        public NotificationEventType NotificationType { get; }
        public PrivateMessageType MessageType { get; set; }
        /// <summary>
        /// Has the same type as its owner, so a chain of started-from builds can be nested.
        /// </summary>
        public BuildStartedFromModel BuildStartedFrom { get; set; }
        public bool Requeued { get; set; }
        public bool StartedFromBuildCompletedTrigger { get; set; }
        public string Subject { get; }
    }
}
