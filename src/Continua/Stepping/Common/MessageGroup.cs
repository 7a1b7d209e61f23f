/*
 * Message that also carries a group type. Its constructors mirror those of Message and set
 * GroupType after the base has filled in the message fields.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Continua.Stepping.Common
{
    [DataContract]
    public class MessageGroup : Message
    {
        public MessageGroup() : base()
        {
        }

        public MessageGroup(long id, long? parentId, MessageGroupType groupType, MessageStatusType messageType, string text, DateTime? timestamp, int depth) : base(id, parentId, messageType, text, timestamp, depth)
        {
            this.GroupType = groupType;
        }

        public MessageGroup(MessageGroupType groupType, MessageStatusType messageType, string text) : base(messageType, text, true)
        {
            this.GroupType = groupType;
        }

        /// <summary>
        /// A group with empty text and the Information status type.
        /// </summary>
        public MessageGroup(MessageGroupType groupType) : this(groupType, MessageStatusType.Information, string.Empty)
        {

        }

        public MessageGroup(MessageGroupType groupType, MessageStatusType messageType, string format, params object[] args) : this(groupType, messageType, string.Format(CultureInfo.CurrentCulture, format, args))
        { }

        /// <summary>
        /// Order 11 places it after every Message member.
        /// </summary>
        [DataMember(Order = 11)]
        public MessageGroupType GroupType { get; set; }
    }
}
