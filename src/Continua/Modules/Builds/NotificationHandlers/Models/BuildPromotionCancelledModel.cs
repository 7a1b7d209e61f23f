/*
 * Notification model for a build whose promotion was cancelled, reusing the stages-completed data
 * from the base model and adding the stage that had not started.
 */
using Continua.API.Notifications;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildPromotionCancelledModel : BuildStagesCompletedModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BuildPromotionCancelledModel(string hostUrl = null,
           BuildDTO build = null,
           List<VariableDTO> variables = null,
           List<BuildArtifactDTO> artifacts = null,
           List<BuildReportDTO> reports = null,
           BuildDTO startedFromBuild = null) : base(hostUrl, build, variables, artifacts, reports, startedFromBuild)
        {
            // Picks the lowest-Order stage with no Started value, the first one not begun. For
            // example, with stages 1 (started), 2 and 3 (not started), it yields stage 2. A null
            // build, null Stages or no unstarted stage leaves StageCancelled null.
            StageCancelled = build?.Stages?.Where(s => !s.Started.HasValue).OrderBy(s => s.Order).FirstOrDefault();
        }

        /// <summary>
        /// Build Name
        /// </summary>
        public override string Name => Resources.Build_Promotion_Cancelled;

        /// <summary>
        /// The Notification type
        /// </summary>
        public override NotificationEventType NotificationType => NotificationEventType.BuildPromotionCancelled;

        /// <summary>
        /// Stage which was cancelled while waiting promotion
        /// </summary>
        [Description("Stage which was cancelled while waiting promotion")]
        public StageDTO StageCancelled { get; set; }
    }
}
