/*
 * Turns configuration-changed messages into notifications. It declares the message type and the
 * model it produces, and offers project and configuration sources for subscriptions. A message
 * matches a subscription by its configuration id first, then by its project id.
 * TryGetNotificationTypes maps a matching message to the ConfigurationChanged event type.
 * GenerateModels then needs that non-empty list and a session, because it loads the configuration
 * and host URL through the session. The handler keeps no state, and each call creates the source
 * providers it needs.
 */
using System; 
using System.Collections.Generic; 
using System.Linq; 
using Continua.API.Notifications;
using Continua.Common.Notification;
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Models; 
using Continua.Notification;
using Continua.NotificationHandler;
using Continua.NotificationHandler.Models;
using Continua.Notification.SourceProviders;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Messaging;
using static Continua.Modules.Builds.Common.Services.DataTransferObjects.BuildDTO; 
using Continua.Modules.Builds.Enums; 
using Continua.Modules.Builds.Common;
using System.ComponentModel.DataAnnotations; 
using Continua.Shared.Extensions;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds.NotificationHandlers
{
    public class ConfigurationNotificationHandler : INotificationHandler
    {
        /// <summary>
        /// Returns one default-constructed ConfigurationChangedModel, the only model kind
        /// GenerateModels produces for this handler.
        /// </summary>
        public IEnumerable<INotificationModel> GetNotificationModels()
        {
            var models = new List<INotificationModel>
            {
               new ConfigurationChangedModel()
            };
            return models;
        }

        public Type MessageType => typeof(ConfigurationChangedMessage);
        
        public IEnumerable<INotificationSourceProvider> SourceProviders
        {
            get
            {
                // Both the project and configuration providers are offered as sources, matching
                // the subscriptions that MessageIsFromSource checks.
                return new INotificationSourceProvider[] {
                    new ProjectSourceProvider(),
                    new ConfigurationSourceProvider()
                };
            }
        }

        /// <summary>
        /// Any message that is not a ConfigurationChangedMessage never matches. Otherwise the
        /// subscription matches if either provider accepts its id. For example, a subscription on
        /// configuration X matches a message whose Id is X at the first check, before the project
        /// id is looked at.
        /// </summary>
        public bool MessageIsFromSource(IMessage message, Subscription subscription)
        {
            var typedMessage = message as ConfigurationChangedMessage;
            if (typedMessage == null)
            {
                return false;
            }

            var subscriptionSourceId = subscription.SourceId;
            var subscriptionSourceType = subscription.SourceType;

            var messageConfigurationId = typedMessage.Id;
            var configurationSourceProvider = new ConfigurationSourceProvider();
            // Compares the message's own configuration id against the subscription's source id and
            // type.
            if (configurationSourceProvider.IdMatchesSource(messageConfigurationId, subscriptionSourceId, subscriptionSourceType))
            {
                return true;
            }

            var messageProjectId = typedMessage.ProjectId;
            var projectSourceProvider = new ProjectSourceProvider();
            // Falls back to the message's ProjectId, so one project subscription can cover changes
            // to every configuration in that project.
            if (projectSourceProvider.IdMatchesSource(messageProjectId, subscriptionSourceId, subscriptionSourceType))
            {
                return true;
            }


            return false;
        }

        /// <summary>
        /// The session is not used here. Any other message type sets types to null and returns
        /// false, so callers must check the result before using types.
        /// </summary>
        public bool TryGetNotificationTypes(IMessage message, out IEnumerable<NotificationEventType> types, ISession session = null)
        {
			if (message is ConfigurationChangedMessage)
            {
                types = new[] { NotificationEventType.ConfigurationChanged };
                return true;
            }
            types = null;
            return false;
        }

        public IEnumerable<INotificationModel> GenerateModels(IMessage message, IEnumerable<NotificationEventType> notificationEventTypes, ISession session)
        {
            var cfgMessage = message as ConfigurationChangedMessage;
            // An empty or null event type list is rejected with the same exception as a wrong
            // message type. A null message produces the text "Message type  is not supported".
            if (cfgMessage == null || notificationEventTypes == null || !notificationEventTypes.Any())
            {
                throw new ArgumentException($"Message type {message?.GetType()} is not supported");
            }

            var notifications = new List<ConfigurationChangedModel>();

            // The session is dereferenced with no null check, so a session is required even though
            // the interface gives it a default.
            var configurationManager = session.Resolve<IConfigurationManager>();
            var configuration = configurationManager.GetConfigurationById(cfgMessage.Id);
            // A message that refers to a configuration that is no longer found becomes a
            // MissingArgumentException that names the change and the id, rather than an empty
            // result.
            if (configuration == null)
            {
                string errorMessage = $"Error occurred trying to publish a configuration '{cfgMessage.Change}' message for configuration '{cfgMessage.Id}'. The configuration does not exist.";
                throw new MissingArgumentException("configuration", errorMessage);
            }

            var serverInfo = session.Resolve<IServerInfo>();

            // The configuration is mapped once, and every model built in the loop shares that DTO.
            var configurationDTO = Mapping<Configuration, ConfigurationDTO>.Map(configuration);

            // Each ConfigurationChanged entry adds one model, so a duplicated entry gives
            // duplicate models. Other event types are skipped, and if none match the returned list
            // is empty.
            foreach (var eventType in notificationEventTypes)
            {
                switch (eventType)
                {
                    case NotificationEventType.ConfigurationChanged:
                        {
                            var notification = new ConfigurationChangedModel(serverInfo.HostUrl, cfgMessage, configurationDTO);
                            notifications.Add(notification);

                            break;
                        }
                }
            }

            return notifications;
        }
    }
}
