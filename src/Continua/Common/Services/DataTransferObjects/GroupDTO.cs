/*
 * A group sent under the contract name Group. It holds an id, name, description, an optional LDAP
 * group SID, the Members and MemberOf entity lists, roles, system flags and a subscription count.
 * The lists are created once and exposed with private setters.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract(Name="Group")]
    public class GroupDTO : DataTransferObject
    {
        /// <summary>
        /// Creates all three lists up front. Their setters are private, so callers fill these lists
        /// rather than replace them.
        /// </summary>
        public GroupDTO()
        {
            Roles = new List<RoleDTO>();
            Members = new List<EntityDTO>();
            MemberOf = new List<EntityDTO>();
        }

        /// <summary>
        /// Chains to this() first, so the lists exist before the fields are assigned.
        /// </summary>
        public GroupDTO(Guid id, string name, string description) : this()
        {
            Id = id;
            Name = name;
            Description = description;
        }

        [DataMember(Order = 1)]
        public Guid Id { get; set; }

        [DataMember(Order = 2)]
        public string Name { get; set; }

        [DataMember(Order = 3)]
        public string Description { get; set; }

        [DataMember(Order = 4)]
        public string LdapGroupSid { get; set; }

        [DataMember(Order = 5)]
        public IList<EntityDTO> Members { get; private set; }
        
        [DataMember(Order = 6)]
        public IList<EntityDTO> MemberOf { get; private set; }
        
        [DataMember(Order = 7)]
        public IList<RoleDTO> Roles { get; private set; }

        [DataMember(Order = 8)]
        public bool IsSystemDefined { get; set; }

        [DataMember(Order = 9)]
        public bool IsEditable { get; set; }

        [DataMember(Order = 10)]
        public bool IsDeletable { get; set; }

        [DataMember(Order = 11)]
        public int SubscriptionCount { get; set; }

        /// <summary>
        /// The copy keeps only Name and Description and has Guid.Empty as its id. Its lists are
        /// empty, its flags are false, and the LDAP SID and subscription count are dropped.
        /// </summary>
        public override object Clone()
        {
            return new GroupDTO(Guid.Empty, Name, Description);
        }
    }
}
