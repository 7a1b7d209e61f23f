/*
 * Failed-stages model for failed builds. It only supplies its resource name and the BuildFailed
 * event type on top of BuildStagesFailedModel.
 */
using System.Collections.Generic;
using Continua.API.Notifications;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildFailedModel : BuildStagesFailedModel
    {
        /// <summary>
        /// All arguments are forwarded unchanged to the base constructor.
        /// </summary>
        public BuildFailedModel(string hostUrl = null, BuildDTO build = null, List<VariableDTO> variables = null, List<BuildArtifactDTO> artifacts = null, List<Modules.Builds.Common.Services.DataTransferObjects.BuildReportDTO> reports = null, BuildDTO startedFromBuild = null)
           : base(hostUrl, build, variables, artifacts, reports, startedFromBuild)
        {
        }

        public override string Name => Resources.Build_Failed;

        public override NotificationEventType NotificationType => NotificationEventType.BuildFailed;
    }
}
