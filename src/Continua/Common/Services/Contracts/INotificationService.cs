/*
 * Declares the WCF contract for notification publishers, subscriptions and templates, and for the
 * plug-ins behind them. Publishers and subscriptions are listed through Paging, fetched by Guid id
 * and saved or created from DTOs. Each can also be switched by id with a bool flag. Templates are
 * looked up by plug-in name, notification type and template format, and are updated or reverted by
 * id.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Continua.API.PlugIns;
using Continua.Common.Notification;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Shared;

namespace Continua.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface INotificationService
    {
        /// <summary>
        /// The caller sends an int for each publisher Guid and gets PublisherMetrics keyed by Guid
        /// back, all in one round trip.
        /// </summary>
        [OperationContract]
        IDictionary<Guid, PublisherMetrics> GetUpdatedPublisherMetrics(IDictionary<Guid, int> publisherIdHashCodes);

        [OperationContract]
        string GetChannelFieldNameByPublisherId(Guid id);

        [OperationContract]
        PageableEnumeration<PublisherDTO> GetPublishers(Paging paging);

        [OperationContract]
        IList<PlugInDescription> GetPublisherPlugIns();

        [OperationContract]
        IList<string> GetPublisherPlugInTypes();

        /// <summary>
        /// usersAndGroupsOnly has no default, so every caller must pass it.
        /// </summary>
        [OperationContract]
        IList<PublisherLiteDTO> GetLitePublishers(bool usersAndGroupsOnly);

        [OperationContract]
        PlugInDescription GetPublisherPlugInByName(string name);

        [OperationContract]
        PublisherDTO GetPublisherById(Guid id);

        [OperationContract]
        PublisherDTO SavePublisher(PublisherDTO publisherDTO);

        [OperationContract]
        void DeletePublisher(Guid id);

        [OperationContract]
        bool Validate(PublisherDTO publisherDTO);

        [OperationContract]
        PageableEnumeration<SubscriptionDTO> GetSubscriptions(Paging paging);

        [OperationContract]
        SubscriptionDTO GetSubscriptionById(Guid id);

        [OperationContract]
        IEnumerable<SubscriptionDTO> GetSubscriptionsByType(string type);

        [OperationContract]
        SubscriptionDTO CreateSubscription(SubscriptionDTO subscription);

        [OperationContract]
        PageableEnumeration<SubscriptionDTO> GetSubscriptionsForUser(string userName, Paging paging);

        [OperationContract]
        PageableEnumeration<SubscriptionDTO> GetGroupSubscriptionsForUser(string userName, Paging paging);

        [OperationContract]
        PageableEnumeration<SubscriptionDTO> GetGroupAndChannelSubscriptions(Paging paging);

        [OperationContract]
        SubscriptionDTO UpdateSubscription(SubscriptionDTO subscription);

        /// <summary>
        /// The flag here is named disabled, whereas EnablePublisher's is named enabled, so check
        /// which sense each call expects before passing true.
        /// </summary>
        [OperationContract]
        bool DisableSubscription(Guid id, bool disabled);

        [OperationContract]
        void DeleteSubscription(Guid id);

        [OperationContract]
        IList<string> GetNotificationTypes();

        [OperationContract]
        IList<NotificationTypeDTO> GetCategorisedNotificationTypes();

        /// <summary>
        /// WCF publishes the method name as the operation name, so renaming this method breaks
        /// existing clients unless OperationContract's Name is set.
        /// </summary>
        [OperationContract]
        IDictionary<string, List<string>> GetNotificationTemplateFormatDictonary();

        [OperationContract]
        IList<string> GetNotificationTemplateFormats(string plugInName);

        [OperationContract]
        IList<NotificationTemplateDTO> GetNotificationTemplates(bool includeContent);

        [OperationContract]
        IList<NotificationTemplateDTO> GetNotificationTemplatesByType(string plugInName, string notificationType);

        [OperationContract]
        IList<NotificationModelPropertyDTO> GetNotificationModelProperties(string type);

        [OperationContract]
        NotificationTemplateDTO UpdateTemplate(NotificationTemplateDTO templateDTO);

        [OperationContract]
        NotificationTemplateDTO RevertTemplate(Guid id);

        [OperationContract]
        IList<NotificationSourceDTO> GetSources();

        [OperationContract]
        IList<PlugInDescription> GetNotificationPreferencePlugIns();

        [OperationContract]
        bool EnablePublisher(Guid id, bool enabled);

        /// <summary>
        /// id is nullable, so a caller may leave it out and send only the type, plug-in name and
        /// format.
        /// </summary>
        [OperationContract]
        NotificationTemplateDTO GetTemplate(Guid? id, string notificationType, string plugInName, string templateFormat);

        [OperationContract]
        IList<string> GetDeprecatedPublisherPlugIns();
    }
}
