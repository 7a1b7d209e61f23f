using System.ComponentModel;

using Continua.API.Notifications;
using Continua.DTO;
using Continua.Common.PrivateMessages;

namespace Continua.Modules.Builds.Models
{
    /// <summary>
    /// Send as a <see cref="NotificationModel"/> when a cleanup starts
    /// </summary>
    public class CleanupStartedEventModel : CleanupEventModel
    {
        /// <smcontentdesigner>
        /// Cleanup Started
        /// </smcontentdesigner>
        [Description("Notification name")]
        public override string Name => "Cleanup Started";

        /// <summary>
        /// Creates a new instance of <see cref="CleanupStartedEventModel"/>
        /// </summary>
        public CleanupStartedEventModel()
        {
        }

        /// <summary>
        /// Creates a new instance of <see cref="CleanupStartedEventModel"/>
        /// </summary>
        public CleanupStartedEventModel(CleanupStartedMessage message) : base(message)
        {
            // A start is always Information, since the outcome is not yet known.
            MessageType = PrivateMessageType.Info;
        }

        /// <smcontentdesigner include="Cleanup Events">NotificationSubjectDescription</smcontentdesigner>
        [Description("Notification subject")]
        public override string Subject => "Cleanup started " + ScopeDescription;

        /// <smcontentdesigner>
        /// Cleanup Event
        /// </smcontentdesigner>
        [Description("Notification type")]
        public override NotificationEventType NotificationType { get; } = NotificationEventType.CleanupStarted;
    }
}
