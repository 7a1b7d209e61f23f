/*
 * Success notification model: inherits artifacts, reports, last stage and log messages from the
 * stages-completed model and adds only the success name and event type.
 */
using Continua.API.Notifications;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System.Collections.Generic;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    /// <summary>
    /// The constructor adds nothing, so every value besides Name and NotificationType comes from
    /// the base constructor.
    /// </summary>
    public class BuildSuccessModel : BuildStagesCompletedModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BuildSuccessModel(string hostUrl = null, 
            BuildDTO build = null, 
            List<VariableDTO> variables = null,
            List<BuildArtifactDTO> artifacts = null,
            List<BuildReportDTO> reports = null,
            BuildDTO startedFromBuild = null) : base(hostUrl, build, variables, artifacts, reports, startedFromBuild)
        {
        }

        public override string Name => Resources.Build_Success;

        /// <summary>
        /// The Notification type
        /// </summary>
        public override NotificationEventType NotificationType => NotificationEventType.BuildSuccess;
    }
}
