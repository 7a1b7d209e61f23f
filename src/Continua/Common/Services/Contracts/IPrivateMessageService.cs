/*
 * Declares the WCF contract for a user's private messages. It covers creating a message, listing
 * all or only unread messages per user with paging, and fetching one by id. Messages are deleted
 * or marked read in batches, and per-user retention preferences can be saved or reset.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Continua.Common.Enums;
using Continua.Common.Services.DataTransferObjects;
using Continua.Common.Services.Faults;
using Continua.Shared;

namespace Continua.Common.Services.Contracts
{
    [ServiceContract]
    [ContinuaFaults]
    public interface IPrivateMessageService
    {
        [OperationContract]
        void CreatePrivateMessage(PrivateMessageDTO pmDTO);

        [OperationContract]
        PageableEnumeration<PrivateMessageDTO> GetPrivateMessagesForUser(Guid userId, Paging paging);

        [OperationContract]
        PageableEnumeration<PrivateMessageDTO> GetUnreadPrivateMessagesForUser(Guid userId, Paging paging);

        [OperationContract]
        PrivateMessageDTO GetPrivateMessageById(Guid Id);

        /// <summary>
        /// Takes a list of ids, so many messages are handled in one call.
        /// </summary>
        [OperationContract]
        void DeletePrivateMessages(Guid userId, IList<Guid> ids);

        /// <summary>
        /// Expiry is given as a count plus a MessageExpiryUnitType, separately from maximumCount.
        /// </summary>
        [OperationContract]
        bool SavePrivateMessagePreferencesForUser(Guid userId, int expiryCount, MessageExpiryUnitType expiryUnitType,
                                              int maximumCount);

        [OperationContract]
        bool ResetPrivateMessagePreferencesForUser(Guid userId);

        [OperationContract]
        void MarkPrivateMessagesAsRead(Guid userId, IList<Guid> ids);
    }
}
