/*
 * Completed-stages model for a build that is fixed, with the BuildFixed event type and its own
 * resource name.
 */
using System.Collections.Generic;
using Continua.API.Notifications;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildFixedModel : BuildStagesCompletedModel
    {
        public BuildFixedModel(string hostUrl = null, BuildDTO build = null, List<VariableDTO> variables = null, List<BuildArtifactDTO> artifacts = null, List<Modules.Builds.Common.Services.DataTransferObjects.BuildReportDTO> reports = null, BuildDTO startedFromBuild = null)
           : base(hostUrl, build, variables, artifacts, reports, startedFromBuild)
        {
            // Runs after the base constructor, so Artifacts and Reports end up holding exactly the
            // lists passed in, including null, whatever the base assigned.
            Artifacts = artifacts;
            Reports = reports;
        }

        public override string Name => Resources.Build_Fixed;

         public override NotificationEventType NotificationType => NotificationEventType.BuildFixed;
    }
}
