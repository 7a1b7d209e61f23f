/*
 * Message carrying a GroupType, serialized after the base members at order 11. Its constructors
 * mirror Message's: those taking text alone pass it through Message's null and line-break
 * handling, while the id-based ones keep it as given. Constructors without a group type leave
 * GroupType at Begin, its zero value.
 */
using System.Runtime.Serialization;
using System;
using System.Globalization;

namespace Continua.Common.Stepping {

    [DataContract]
    public class MessageGroup : Message {

        public MessageGroup() {

        }

        public MessageGroup( int id, int? parentId, MessageGroupType groupType, MessageStatusType messageType, string text, DateTime? timestamp )
            : base( id, parentId, messageType, text, timestamp ) {

            GroupType = groupType;
        }

        public MessageGroup( MessageGroupType groupType, MessageStatusType messageType, string text )
            : base( messageType, text ) {

            GroupType = groupType;
        }

        /// <summary>
        /// Defaults to Information status with empty text.
        /// </summary>
        public MessageGroup( MessageGroupType groupType )
            : this( groupType, MessageStatusType.Information, string.Empty ) {
        }

        /// <summary>
        /// Text is formatted with the current culture, then handled by the text constructor above.
        /// </summary>
        public MessageGroup( MessageGroupType groupType, MessageStatusType messageType, string format, params object[] args )
            : this( groupType, messageType, string.Format( CultureInfo.CurrentCulture, format, args ) ) {
        }

        public MessageGroup( int id, int? parentId, MessageStatusType messageType, string text, DateTime? timestamp ) : base( id, parentId, messageType, text, timestamp ) { }

        public MessageGroup( MessageStatusType messageType, string text ) : base( messageType, text ) { }

        public MessageGroup( MessageStatusType messageType, string format, params object[] args ) : base( messageType, format, args ) { }

        [DataMember(Order = 11)]
        public MessageGroupType GroupType { get; protected set; }

    }

}
