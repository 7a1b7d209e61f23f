/*
 * Serializable log message holding a status type, text, UTC timestamp, an id and optional parent
 * id, a depth, and optional flags. Every constructor starts from the parameterless one, which
 * fills in defaults that the other constructors then overwrite.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace Continua.Stepping.Common
{
    [DataContract]
    [KnownType(typeof(MessageGroup))]
    public class Message
    {
        public Message()
        {
            this.MessageType = MessageStatusType.Information;
            this.Text = string.Empty;
            this.AdditionalMessagesExist = null;
            this.TailCountPlusMessagesExist = null;
            this.TimeStamp = DateTime.UtcNow;
        }

        /// <summary>
        /// Rebuilds a message from stored fields. A null timeStamp here replaces the default time
        /// and stays null.
        /// </summary>
        public Message(long id, long? parentId, MessageStatusType messageType, string text, DateTime? timeStamp, int depth) : this()
        {
            this.Id = id;
            this.ParentId = parentId;
            this.MessageType = messageType;
            this.Text = text;
            this.TimeStamp = timeStamp;
            this.Depth = depth;
        }

        /// <summary>
        /// Null text becomes empty. With replaceNewlines, only the platform's Environment.NewLine
        /// sequence becomes a space: on Windows "a\r\nb" becomes "a b", while a lone \n stays.
        /// </summary>
        public Message(MessageStatusType messageType, string text, bool replaceNewlines = true) : this()
        {
            this.MessageType = messageType;
            this.Text = text == null ? string.Empty : replaceNewlines ? text.Replace(Environment.NewLine, " ") : text;
        }

        /// <summary>
        /// Formats with the current culture, then always replaces newlines; for example ("{0}
        /// files", 3) gives "3 files".
        /// </summary>
        public Message(MessageStatusType messageType, string format, params object[] args)
            : this(messageType, string.Format(CultureInfo.CurrentCulture, format, args), true)
        {
        }

        [DataMember(Order = 1)]
        public long Id { get; set; }

        [DataMember(Order = 2)]
        public long? ParentId { get; set; }

        [DataMember(Order = 3)]
        public MessageStatusType MessageType { get; set; }

        [DataMember(Order = 4)]
        public string Text { get; set; }
        
        [DataMember(Order = 5)]
        public DateTime? TimeStamp { get; set; }
        
        [DataMember(Order = 6)]
        public bool? AdditionalMessagesExist { get; set; }

        [DataMember(Order = 7)]
        public bool? TailCountPlusMessagesExist { get; set; }

        [DataMember(Order = 8)]
        public int Depth { get; set; }

        [DataMember(Order = 9)]
        public bool CheckForSensitiveVariableMatches { get; set; }

        /// <summary>
        /// Returns a new instance on every read, so changing one blank message does not affect
        /// later ones.
        /// </summary>
        public static Message Blank => new Message(MessageStatusType.Information, string.Empty, true);
    }
}
