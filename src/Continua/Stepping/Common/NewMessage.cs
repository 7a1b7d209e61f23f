/*
 * Copies an existing Message, or through NewMessageGroup a MessageGroup, into a form with extra
 * parent row and parent item fields, which the copy leaves unset.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Stepping.Common
{
    [DataContract]
    [KnownType(typeof(NewMessageGroup))]
    public class NewMessage : Message
    {
        /// <summary>
        /// Depth and CheckForSensitiveVariableMatches are not copied and keep their defaults.
        /// TimeStamp takes the source's value even when that value is null.
        /// </summary>
        public NewMessage(Message message)
        {
            this.Id = message.Id;
            this.MessageType = message.MessageType;
            this.ParentId = message.ParentId;
            this.Text = message.Text;
            this.TimeStamp = message.TimeStamp;
            this.AdditionalMessagesExist = message.AdditionalMessagesExist;
            this.TailCountPlusMessagesExist = message.TailCountPlusMessagesExist;
        }

        [DataMember(Order = 7)]
        public string ParentRowId { get; set; }

        [DataMember(Order = 8)]
        public Guid? ParentItemId { get; set; }
    }

    [DataContract]
    public class NewMessageGroup : NewMessage
    {
        public NewMessageGroup(MessageGroup messageGroup) : base(messageGroup)
        {
            this.GroupType = messageGroup.GroupType;
        }

        /// <summary>
        /// Only subclasses can change it after construction.
        /// </summary>
        [DataMember(Order = 11)]
        public MessageGroupType GroupType { get; protected set; }
    }
}
