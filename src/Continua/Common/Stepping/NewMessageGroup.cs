/*
 * Copies a MessageGroup into a NewMessage, keeping its GroupType at the same order 11.
 */
using System.Runtime.Serialization;

namespace Continua.Common.Stepping {

    [DataContract]
    public class NewMessageGroup : NewMessage {

        public NewMessageGroup( MessageGroup messageGroup )
            : base( messageGroup ) {
            GroupType = messageGroup.GroupType;
        }

        [DataMember(Order = 11)]
        public MessageGroupType GroupType { get; protected set; }

    }

}
