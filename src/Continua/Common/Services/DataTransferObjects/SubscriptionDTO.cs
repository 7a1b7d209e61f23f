using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Common.Enums;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// Sent as the "Subscription" data contract; the User and Group exclusivity in the remarks is
    /// not enforced by this class.
    /// </summary>
    [DataContract( Name="Subscription" )]
    public class SubscriptionDTO : DataTransferObject
    {
        /// <summary>
        /// Only NotificationTypes is initialized; Source, User and Group start as null.
        /// </summary>
        public SubscriptionDTO()
        {
            NotificationTypes = new List < string >();
        }

        /// <summary>
        /// Subscription ID
        /// </summary>
        [ DataMember( Order = 1 ) ]
        public Guid Id { get; set; }

        /// <summary>
        /// Subscription name
        /// </summary>
        [ DataMember( Order = 2 ) ]
        public string Name { get; set; }
        
        /// <summary>
        /// The ID of the publisher that will be used to send messages for this subscription
        /// </summary>
        [ DataMember( Order = 3 ) ]
        public Guid PublisherId { get; set; }
        
        /// <summary>
        /// The name of the publisher that will be used to send messages for this subscription
        /// </summary>
        [ DataMember( Order = 4 ) ]
        public string PublisherName { get; set; }

        /// <summary>
        /// List of notification types for this subscription. See <see cref="NotificationDescription.Type"/> for available values to use.
        /// </summary>
        [ DataMember( Order = 5 ) ]
        public IList < string > NotificationTypes { get; set; }

        /// <summary>
        /// The entity that will be used to filter notifications to should be sent (currently only projects are supported)
        /// </summary>
        [ DataMember( Order = 6 ) ]
        public EntityDTO Source { get; set; }
        
        /// <summary>
        /// Indicate whether the subscription is disabled. If disabled, no messages will be sent for publishing the notifications specified in <see cref="NotificationTypes"/>.
        /// </summary>
        [ DataMember( Order = 7 ) ]
        public bool Disabled { get; set; }
        
        /// <summary>
        /// The user that notification messages will be sent to
        /// </summary>
        /// <remarks>Either User or Group can be set, but not both.</remarks>
        [ DataMember( Order = 8 ) ]
        public EntityDTO User { get; set; }

        /// <summary>
        /// The group that notifications messages will be sent to
        /// </summary>
        /// <remarks> Either User or Group can be set, but not both.</remarks>
        [ DataMember( Order = 9 ) ]
        public EntityDTO Group { get; set; }

        /// <summary>
        /// See <see cref="PublisherLiteDTO.CanSendToChannelOrRoom"/>
        /// The value will be "" if the publisher does not support either the user and/or channel or room. 
        /// </summary>
        [ DataMember( Order = 10 ) ]
        public string ChannelOrRoom { get; set; }

        /// <summary>
        /// The name of the publisher configuration field that refers to the channel or room.
        /// </summary>
        [ DataMember( Order = 11 ) ]
        public string ChannelFieldName { get; set; }

        /// <summary>
        /// The status of the publisher.
        /// </summary>
        [ DataMember( Order = 12 ) ]
        public PublisherStatus PublisherStatus { get; set; }

        /// <summary>
        /// The type of user within the subscription (ie who can start a build to trigger publication).
        /// </summary>
        [ DataMember( Order = 13 ) ]
        public virtual SubscriptionUserRestriction RestrictToUsers { get; set; }

           /// <summary>
        /// The type of build start the subscription will match against for publication (ie build start type - automatic triggered, manual etc...)
        /// </summary>
        [ DataMember( Order = 14 ) ]
        public virtual SubscriptionBuildStartType BuildStartTypeRestriction { get; set; }
    }
}
