/*
 * Error notification model that extends the stages-completed model with the list of failed stages,
 * under the build-error name and event type.
 */
using Continua.API.Notifications;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    public class BuildStagesFailedModel : BuildStagesCompletedModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BuildStagesFailedModel(string hostUrl = null, 
            BuildDTO build = null, 
            List<VariableDTO> variables = null, 
            List<BuildArtifactDTO> artifacts = null, 
            List<BuildReportDTO> reports = null, 
            BuildDTO startedFromBuild = null) : base(hostUrl, build, variables, artifacts, reports, startedFromBuild)
        {
            // Unlike the single-stage models, this always yields a list: empty when build or
            // Stages is null, otherwise every stage whose State reports IsFailure, sorted by
            // Order. For example, failed stages with orders 3 and 1 come out as 1 then 3. The list
            // is also empty when no stage failed.
            FailedStages = build?.Stages == null ? new List<StageDTO>() : build.Stages.Where(s => s.State.IsFailure()).OrderBy(s => s.Order).ToList();
        }

        /// <summary>
        /// Build Name
        /// </summary>
        public override string Name => Resources.Build_Error;

        /// <summary>
        /// The Notification type
        /// </summary>
        public override NotificationEventType NotificationType => NotificationEventType.BuildError;

        /// <summary>
        /// Failed stages
        /// </summary>
        [Description("Failed stages")]
        public IList<StageDTO> FailedStages { get; set; }
    }
}
