/*
 * Completed-stages model that also records the stage now waiting for promotion, with its own
 * resource name and event type.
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
    public class BuildAwaitingPromotionModel : BuildStagesCompletedModel
    {
        public BuildAwaitingPromotionModel(string hostUrl = null, BuildDTO build = null, List<VariableDTO> variables = null, List<BuildArtifactDTO> artifacts = null, List<BuildReportDTO> reports = null, BuildDTO startedFromBuild = null)
           : base(hostUrl, build, variables, artifacts, reports, startedFromBuild)
        {
            // Takes the pending-promotion stage with the lowest Order. For example, if pending
            // stages have orders 3 and 1, the stage with order 1 is chosen. The value is null when
            // there is no build, the stage list is null, or no stage is pending.
            StageAwaitingPromotion = build?.Stages?.Where(s => s.State == BuildState.StagePendingPromotion).OrderBy(s => s.Order).FirstOrDefault();
        }

        public override string Name => Resources.Build_Awaiting_Promotion;

        public override NotificationEventType NotificationType => NotificationEventType.BuildAwaitingPromotion;

        [Description("Stage awaiting promotion")]
        public StageDTO StageAwaitingPromotion { get; set; }
    }
}
