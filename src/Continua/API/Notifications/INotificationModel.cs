using Continua.Common.PrivateMessages;

namespace Continua.API.Notifications
{
    /// <summary>
    /// The data of one notification, whose properties the notification templates show.
    /// </summary>
    public interface INotificationModel
    {
        string Name { get; }

        string Subject { get; }

        NotificationEventType NotificationType { get; }

        PrivateMessageType MessageType { get; }
    }
}
