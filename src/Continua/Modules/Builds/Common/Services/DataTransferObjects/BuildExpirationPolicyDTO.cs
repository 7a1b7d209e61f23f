using Continua.DTO;
using System;
using System.Runtime.Serialization;
using Continua.Common.Services.DataTransferObjects;



namespace Continua.Modules.Builds.Common.Services.DataTransferObjects

{
    /// <summary>
    /// Each Order value fixes the member's position on the wire and, under protobuf-net, its field
    /// number. Renumbering or reusing one breaks exchange with data written under the old numbers.
    /// </summary>
    [DataContract]
    public class BuildExpirationPolicyDTO : DataTransferObject
    {
        /// <summary>
        /// Serializers need this empty constructor to create an instance before filling members.
        /// </summary>
        public BuildExpirationPolicyDTO()
        {
        }

        /// <summary>
        /// Only Id is set; other members keep defaults, such as null references and zero counts.
        /// </summary>
        public BuildExpirationPolicyDTO(Guid id)
        {
            Id = id;
        }

        /// <summary>
        /// Build Expiration Policy Id
        /// </summary>
        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        /// <summary>
        /// Project to create this expiry policy for
        /// </summary>
        [DataMember(Order = 2)]
        public EntityDTO Project { get; set; }

        /// <summary>
        /// Project configuration to create this expiry policy for
        /// </summary>
        [DataMember(Order = 3)]
        public EntityDTO Configuration { get; set; }

        /// <summary>
        /// Build expiry type
        /// </summary>
        [DataMember(Order = 4)]
        public BuildExpiryType ExpiryType { get; set; }

        /// <summary>
        /// Expiry count
        /// </summary>
        [DataMember(Order = 5)]
        public int ExpiryCount { get; set; }

        /// <summary>
        /// Minimum number of builds
        /// </summary>
        [DataMember(Order = 6)]
        public int MinimumBuilds { get; set; }

        /// <summary>
        /// Maximum number of builds
        /// </summary>
        [DataMember(Order = 7)]
        public int MaximumBuilds { get; set; }

        /// <summary>
        /// Build tags that should never get expired in case of matching tag exists
        /// </summary>
        [DataMember(Order = 8)]
        public string ExemptionTags { get; set; }

        [DataMember(Order = 9)]
        public BuildExpirationOptions Options { get; set; }

        /// <summary>
        /// Hour of day when the policy runs; nothing here checks its range.
        /// </summary>
        [DataMember(Order = 10)]
        public int HourToExecute { get; set; }
    }
}
