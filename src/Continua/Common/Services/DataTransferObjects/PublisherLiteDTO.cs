using System;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Sent as the "Publisher" data contract and carries only summary fields.
    /// </summary>
    [DataContract( Name="Publisher" )]
    public class PublisherLiteDTO : DataTransferObject
    {
        [ DataMember( Order = 1 ) ]
        public Guid Id { get; set; }
        
        [ DataMember( Order = 2 ) ]
        public string Name { get; set; }
        
        [ DataMember( Order = 3 ) ]
        public string PublisherType { get; set; }
        
        /// <summary>
        /// Enabled is sent independently of DeprecatedText; each one is set on its own.
        /// </summary>
        [ DataMember( Order = 4 ) ]
        public bool Enabled { get; set; }

        [ DataMember( Order = 5 ) ]
        public bool CanSendToUsers { get; set; }

        [ DataMember( Order = 6 ) ]
        public bool CanSendToChannelOrRoom { get; set; }

        /// <summary>
        /// In the case of email, this will be null. Other implementations should provide a channel field name.
        /// </summary>
        [ DataMember( Order = 7 ) ]
        public string ChannelFieldName { get; set; }

        /// <summary>
        /// In the case of Slack (as an example implementation), the value would be 'Default Channel'. This property may be null.
        /// </summary>
        [ DataMember( Order = 8 ) ]
        public string DefaultChannel { get; set; }

        /// <summary>
        /// Null or empty when the publisher type is not deprecated; otherwise holds text for
        /// display.
        /// </summary>
        [ DataMember( Order = 9 ) ]
        public string DeprecatedText { get; set; }
    }
}
