using System;
using System.ComponentModel;

using Continua.API.Notifications;
using Continua.DTO;
using Continua.Shared.Extensions;
using Continua.Common.PrivateMessages;

namespace Continua.Modules.Builds.Models
{
    /// <summary>
    /// Send as a <see cref="NotificationModel"/> when a cleanup completes
    /// </summary>
    public class CleanupCompletedEventModel : CleanupEventModel, INotificationModel
    {
        /// <smcontentdesigner>
        /// Cleanup Completed
        /// </smcontentdesigner>
        [Description("Notification name")]
        public override string Name => "Cleanup Completed";

        /// <summary>
        /// Gets or sets the rule completed date time
        /// </summary>
        /// <remarks>UTC</remarks>
        [Description("Cleanup completed date time (UTC)")]
        public DateTime CompletedUtc { get; set; }

        /// <summary>
        /// Gets the rule completed date time
        /// </summary>
        /// <remarks>Local time</remarks>
        [Description("Cleanup completed date time (Local)")]
        public DateTime Completed { get; set; }

        /// <summary>
        /// Gets the rule execution duration in seconds
        /// </summary>
        [Description("Cleanup duration in seconds")]
        public long DurationInSeconds
        {
            get
            {
                // Uses the local times, so a daylight-saving shift between start and finish moves
                // the result by an hour; the UTC pair is not used here.
                double seconds = (Completed - Started).TotalSeconds;
                // A double can exceed the long range, and casting such a value is undefined, so it
                // is clamped first to give a stable value at either extreme.
                if (seconds > long.MaxValue)
                {
                    return long.MaxValue;
                }
                if (seconds < long.MinValue)
                {
                    return long.MinValue;
                }
                // The cast truncates toward zero, so 90.9 seconds reports as 90 and a negative
                // span of -0.5 seconds reports as 0.
                return (long)seconds;
            }
        }

        /// <summary>
        /// Gets the humanised cleanup duration
        /// </summary>
        [Description("Humanised cleanup duration")]
        public string Duration
        {
            get
            {
                // Same local-time span as DurationInSeconds, so both agree on what was measured.
                return (Completed - Started).ToHumanizedSummary();
            }
        }

        /// <summary>
        /// Gets the change metrics
        /// </summary>
        [Description("Cleanup metrics")]
        public CleanupMetrics Metrics { get; set; }

        /// <summary>
        /// The last unknown error message that occurred during the cleanup
        /// </summary>
        [Description("Unhandled error message")]
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Creates a new instance of <see cref="CleanupCompletedEventModel"/>
        /// </summary>
        public CleanupCompletedEventModel()
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="CleanupCompletedEventModel"/>
        /// </summary>
        public CleanupCompletedEventModel(CleanupCompletedMessage message) : base(message)
        {
            ErrorMessage = message.ErrorMessage;
            CompletedUtc = message.CompletedUtc;
            Completed = message.Completed;
            Metrics = message.Metrics;

            // Missing metrics are treated like an abort, which also keeps the
            // Metrics.ErrorsOccurred check below from running on null.
            if (Aborted || Metrics == null)
            {
                // Error wins over Warning: an aborted run is reported as Error even if metrics
                // show errors.
                MessageType = PrivateMessageType.Error;
            }
            else if (Metrics.ErrorsOccurred)
            {
                MessageType = PrivateMessageType.Warning;
            }
            else
            {
                MessageType = PrivateMessageType.Info;
            }
        }

        /// <smcontentdesigner include="Cleanup Events">NotificationSubjectDescription</smcontentdesigner>
        [Description("Notification subject")]
        public override string Subject
        {
            get
            {
                // Must follow the same precedence as the constructor's MessageType choice so the
                // subject and severity never disagree.
                string result = (Aborted || Metrics == null) ? "Cleanup aborted" : Metrics.ErrorsOccurred ? "Cleanup completed with errors" : "Cleanup completed successfully";

                // include scope message
                string scope = string.IsNullOrWhiteSpace(ProjectName) ? "for all configurations" : string.IsNullOrWhiteSpace(ConfigurationName) ? "for all configurations in project '" + ProjectName + "'" : "for configuration " + ConfigurationName;

                // return full message
                return result + " " + scope;
            }
        }
        /// <smcontentdesigner>
        /// Cleanup Event
        /// </smcontentdesigner>
        [Description("Notification type")]
        public override NotificationEventType NotificationType { get; } = NotificationEventType.CleanupCompleted;
    }
}
