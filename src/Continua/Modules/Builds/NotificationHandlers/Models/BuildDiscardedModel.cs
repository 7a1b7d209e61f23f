/*
 * Build model for discarded builds. It derives directly from BuildNotificationModel, so it carries
 * no artifacts or reports, only build details, variables and the source build.
 */
using System.Collections.Generic;
using Continua.API.Notifications;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildDiscardedModel : BuildNotificationModel
    {
        /// <summary>
        /// If the build is null, the base constructor returns early and leaves the build properties
        /// unset.
        /// </summary>
        public BuildDiscardedModel(string hostUrl = null, BuildDTO build = null, List<VariableDTO> variables = null, BuildDTO startedFromBuild = null)
           : base(hostUrl, build, variables, startedFromBuild)
        {
        }

        public override string Name => Resources.Build_Discarded;

         public override NotificationEventType NotificationType => NotificationEventType.BuildDiscarded;
    }
}
