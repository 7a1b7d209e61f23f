using System;
using System.Collections.Generic;
using Continua.Notification;
using Continua.Shared.Messaging;

namespace Continua.API.Notifications
{
    /// <summary>
    /// Turns the messages of one type into notification models, and says which subscriptions
    /// (sources) a message belongs to.
    /// </summary>
    public interface INotificationHandler
    {
        /// <summary>
        /// The message type this handler handles.
        /// </summary>
        Type MessageType { get; }

        /// <summary>
        /// An empty model of each kind the handler produces, for the template designer.
        /// </summary>
        IEnumerable<INotificationModel> GetNotificationModels();

        IEnumerable<INotificationSourceProvider> SourceProviders { get; }

        bool MessageIsFromSource(IMessage message, Subscription subscription);

        bool TryGetNotificationTypes(IMessage message, out IEnumerable<NotificationEventType> types, ISession session = null);

        IEnumerable<INotificationModel> GenerateModels(IMessage message, IEnumerable<NotificationEventType> notificationEventTypes, ISession session);
    }
}
