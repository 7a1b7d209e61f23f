/*
 * Turns cleanup messages into notification events and the models that carry them.
 * MessageIsFromSource checks a CleanupMessage against a subscription through the system source
 * provider. TryGetNotificationTypes picks one event type from the message's runtime type.
 * GenerateModels takes such types and builds one model for each type that fits the message.
 * Messages that are not cleanup messages match no source, report no types and are rejected by
 * GenerateModels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.Notifications;
using Continua.Common.Notification;
using Continua.Modules.Builds.Models;
using Continua.Notification.SourceProviders;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.NotificationHandlers
{
    public class CleanupNotificationHandler : INotificationHandler
    {
        /// <summary>
        ///     Gets all notification models.
        /// </summary>
        /// <returns>An enumerable of INotificationModels.</returns>
        public IEnumerable<INotificationModel> GetNotificationModels()
        {
            // Each call builds new instances of both event models, constructed without a message.
            return new List<INotificationModel>
            {
                new CleanupStartedEventModel() ,
                new CleanupCompletedEventModel()
            };
        }

        /// <summary>
        ///     Gets the type of the message.
        /// </summary>
        /// <value>The type of the message.</value>
        public Type MessageType => typeof (CleanupMessage);
        
        /// <summary>
        /// A new list is built on every read, and it holds only the system source provider, the
        /// same provider type MessageIsFromSource uses for matching.
        /// </summary>
        public IEnumerable<Continua.Notification.INotificationSourceProvider> SourceProviders => new List
            <Continua.Notification.INotificationSourceProvider>
        {
            new Continua.Notification.SourceProviders.SystemSourceProvider()
        };

        /// <summary>
        ///     Determines whether the message is from a source.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="subscription">The subscription.</param>
        /// <returns>True if the message comes from the source.</returns>
        public bool MessageIsFromSource(IMessage message, Continua.Notification.Subscription subscription)
        {
            var systemMessage = message as CleanupMessage;
            // A message that is not a cleanup message never matches any subscription.
            if (systemMessage == null)
                return false;
            // Matching compares the message Id with the subscription's source id and source type.
            var sourceProvider = new SystemSourceProvider();
            return sourceProvider.IdMatchesSource(systemMessage.Id, subscription.SourceId, subscription.SourceType);
        }

        public bool TryGetNotificationTypes(IMessage message, out IEnumerable<Continua.API.Notifications.NotificationEventType> types, Continua.ISession session = null)
        {
            // Completed is tested before started, so a message of both types would report only
            // CleanupCompleted.
            if (message is CleanupCompletedMessage)
            types = new[]
            {
                NotificationEventType.CleanupCompleted
            };
            else if (message is CleanupStartedMessage)
                types = new[]
            {
                NotificationEventType.CleanupStarted
            };
            else
                types = null;
            // Returns false, with types left null, for any message that is neither a completed nor
            // a started cleanup message.
            return types != null;
        }

        /// <summary>
        ///     Generates the models.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="notificationEventTypes"></param>
        /// <returns>IEnumerable&lt;INotificationModel&gt;.</returns>
        /// <exception cref="ArgumentException">Message type {0} is not supported</exception>
        public IEnumerable<INotificationModel> GenerateModels(IMessage message, IEnumerable<NotificationEventType> notificationEventTypes, Continua.ISession session)
        {
            var systemMessage = message as CleanupMessage;
            // A null message, a message that is not a cleanup message, or a null or empty type
            // list throws instead of returning an empty result.
            if (systemMessage == null || notificationEventTypes == null || !notificationEventTypes.Any())
                throw new ArgumentException($"Message type {message?.GetType()} is not supported");

            var models = new List<INotificationModel>();
            var started = systemMessage as CleanupCompletedMessage;
            // Each CleanupCompleted entry adds one completed model and other types are skipped, so
            // a duplicated entry yields a duplicated model.
            if (started != null)
                foreach (NotificationEventType notificationEventType in notificationEventTypes)
                {
                    switch (notificationEventType)
                    {
                        case NotificationEventType.CleanupCompleted:
                            models.Add(new CleanupCompletedEventModel(started));
                            break;
                        }
                }

            var systemMessage2 = systemMessage as CleanupStartedMessage;
            // The same rule applies to started messages: for example, types [CleanupStarted,
            // CleanupCompleted] on a started message yield one started model.
            if (systemMessage2 != null)
                foreach (NotificationEventType notificationEventType in notificationEventTypes)
                {
                    switch (notificationEventType)
                    {
                        case NotificationEventType.CleanupStarted:
                            models.Add(new CleanupStartedEventModel(systemMessage2));
                            break;
                        }
                }

            // The list can be empty when no requested type fits the message, for example
            // CleanupStarted passed with a completed message.
            return models;
        }
    }
}
