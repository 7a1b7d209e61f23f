using Continua.API.Notifications;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Variables.Common.DataTransferObjects;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Continua.Modules.Builds.NotificationHandlers.Models
{
    /// <summary>
    /// Shared data for notifications sent after stages have run. The derived models override Name
    /// and NotificationType.
    /// </summary>
    public class BuildStagesCompletedModel : BuildNotificationModel
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public BuildStagesCompletedModel(string hostUrl = null, 
            BuildDTO build = null, 
            List<VariableDTO> variables = null,
            List<BuildArtifactDTO> artifacts = null,
            List<BuildReportDTO> reports = null,
            BuildDTO startedFromBuild = null) : base(hostUrl, build, variables, startedFromBuild)
        {
            // Artifacts and reports are stored as given, so null stays null. The two log-message
            // lists below fall back to empty lists instead.
            Artifacts = artifacts;
            Reports = reports;
            // This uses the same selection as the requeued model: latest Finished wins, ties go to
            // the later stage in Stages, and it is null if no stage finished.
            LastStage = build?.Stages?.Where(s => s.Finished.HasValue).OrderBy(s => s.Finished).LastOrDefault();
            ErrorAndWarningLogMessages = build?.ErrorAndWarningLogMessages ?? new List<LogMessageDTO>();
            TailLogMessages = build?.TailLogMessages ?? new List<LogMessageDTO>();
        }

        /// <summary>
        /// Build Name
        /// </summary>
        public override string Name { get; }

        /// <summary>
        /// List of artifacts
        /// </summary>
        [Description("List of artifacts")]
        public IList<BuildArtifactDTO> Artifacts { get; set; }

        /// <summary>
        /// List of reports
        /// </summary>
        [Description("List of reports")]
        public IList<BuildReportDTO> Reports { get; set; }

        /// <summary>
        /// Last stage completed
        /// </summary>
        [Description("Last stage completed")]
        public StageDTO LastStage { get; set; }

        /// <summary>
        /// A list of error and warning messages found in the build log
        /// </summary>
        [Description("List of error and warning messages in build log")]
        public IList<LogMessageDTO> ErrorAndWarningLogMessages { get; set; }

        /// <summary>
        /// A list of last fifty messages in the build log
        /// </summary>
        [Description("A last fifty messages in the build log")]
        public IList<LogMessageDTO> TailLogMessages { get; set; }

        /// <summary>
        /// The Notification type
        /// </summary>
        public override NotificationEventType NotificationType { get; }
    }
}
