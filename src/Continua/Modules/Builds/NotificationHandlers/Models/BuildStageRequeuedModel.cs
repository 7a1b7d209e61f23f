/*
 * Notification model for a requeued build stage, built on the stages-completed model and adding
 * the stage taken to be the requeued one.
 */
using Continua.API.Notifications;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildStageRequeuedModel : BuildStagesCompletedModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BuildStageRequeuedModel(string hostUrl = null,
           BuildDTO build = null,
           List<VariableDTO> variables = null,
           List<BuildArtifactDTO> artifacts = null,
           List<BuildReportDTO> reports = null,
           BuildDTO startedFromBuild = null) : base(hostUrl, build, variables, artifacts, reports, startedFromBuild)
        {
            // Takes the finished stage with the latest Finished time. For example, with finish
            // times 10:00 and 10:05 the 10:05 stage is chosen. Unfinished stages are ignored, and
            // a null build, null Stages or no finished stage gives null. The base constructor
            // picks LastStage by the same rule.
            RequeuedStage = build?.Stages?.Where(s => s.Finished.HasValue).OrderBy(s => s.Finished).LastOrDefault();
        }

        /// <summary>
        /// Build Name
        /// </summary>
        public override string Name => Resources.Build_Stage_Requeued;

        /// <summary>
        /// The Notification type
        /// </summary>
        public override NotificationEventType NotificationType => NotificationEventType.BuildStageRequeued;

        /// <summary>
        /// Requeued stage
        /// </summary>
        [Description("Requeued stage")]
        public StageDTO RequeuedStage { get; set; }
    }
}
