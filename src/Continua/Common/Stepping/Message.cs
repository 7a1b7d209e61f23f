/*
 * Serializable log message with id, optional parent id, status, text, timestamp and a nullable
 * flag for further messages; MessageGroup is a known subtype, so it serializes wherever Message is
 * declared.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Continua.Common.Stepping {

    [DataContract]
    [KnownType( typeof( MessageGroup ) )]
    public class Message {

        public Message() {
            MessageType = MessageStatusType.Information;
            Text = string.Empty;
            AdditionalMessagesExist = null;
        }

        /// <summary>
        /// Takes the text as given: it neither flattens line breaks nor replaces null.
        /// </summary>
        public Message( int id, int? parentId, MessageStatusType messageType, string text, DateTime? timeStamp ) {
            Id = id;
            ParentId = parentId;
            MessageType = messageType;
            Text = text;
            TimeStamp = timeStamp;
        }

        /// <summary>
        /// Null text becomes empty and each Environment.NewLine becomes a space, so with a CRLF
        /// newline "a\r\nb" is stored as "a b"; Id, ParentId and TimeStamp stay at their defaults.
        /// </summary>
        public Message( MessageStatusType messageType, string text ) {
			MessageType = messageType;
			Text = text == null ? string.Empty : text.Replace(Environment.NewLine, " ");
        }

        /// <summary>
        /// Formats with the current culture before the text reaches the flattening constructor.
        /// </summary>
        public Message( MessageStatusType messageType, string format, params object[] args )
            : this( messageType, string.Format( CultureInfo.CurrentCulture, format, args ) ) {
        }

        [DataMember(Order = 1)]
        public int Id { get; set; }

        [DataMember(Order = 2)]
        public int? ParentId { get; set; }

        [DataMember(Order = 3)]
        public MessageStatusType MessageType { get; set; }

        [DataMember(Order = 4)]
        public string Text { get; set; }

        [DataMember(Order = 5)]
        public DateTime? TimeStamp { get; set; }

        [DataMember(Order = 6)]
        public bool? AdditionalMessagesExist { get; set; }

        /// <summary>
        /// Returns a new instance on each call, so changing one never affects another.
        /// </summary>
        public static Message Blank {
            get { return new Message( MessageStatusType.Information, string.Empty ); }
        }

    }

}
