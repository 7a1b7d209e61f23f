/*
 * Completed-stages model for a promoted build. It also records the promoted stage, taken to be the
 * stage that finished most recently.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Continua.API.Notifications;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildPromotedModel : BuildStagesCompletedModel
    {
        public BuildPromotedModel(string hostUrl = null, BuildDTO build = null, List<VariableDTO> variables = null, List<BuildArtifactDTO> artifacts = null, List<Modules.Builds.Common.Services.DataTransferObjects.BuildReportDTO> reports = null, BuildDTO startedFromBuild = null)
           : base(hostUrl, build, variables, artifacts, reports, startedFromBuild)
        {
            // Stages with no Finished time are ignored. Of the rest, the latest finish wins. For
            // example, between stages finished at 10:00 and 10:05, the 10:05 stage is chosen. On
            // equal times the stable sort keeps the original order, so the later listed stage
            // wins. The value is null when no stage has finished or there is no build.
            PromotedStage = build?.Stages?.Where(s => s.Finished.HasValue).OrderBy(s => s.Finished).LastOrDefault();
        }

        public override string Name => Resources.Build_Promoted;

        public override NotificationEventType NotificationType => NotificationEventType.BuildPromoted;

        [Description("Stage promoted")]
        public StageDTO PromotedStage { get; set; }
    }
}
