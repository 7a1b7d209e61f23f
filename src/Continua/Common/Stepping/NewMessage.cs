/*
 * Message copy extended with parent row and item references, both null after construction.
 */
using System;
using System.Runtime.Serialization;

namespace Continua.Common.Stepping {

    [DataContract]
    [KnownType( typeof( NewMessageGroup ) )]
    public class NewMessage : Message {

        /// <summary>
        /// Copies id, parent id, status, text and timestamp; AdditionalMessagesExist stays null
        /// from the base constructor.
        /// </summary>
        public NewMessage(Message message) {
            Id = message.Id;
            MessageType = message.MessageType;
            ParentId = message.ParentId;
            Text = message.Text;
            TimeStamp = message.TimeStamp;
        }

        [DataMember( Order = 7 )]
        public string ParentRowId { get; set; }

        [DataMember( Order = 8 )]
        public Guid? ParentItemId { get; set; }

    }

}
