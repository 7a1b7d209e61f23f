/*
 * Lists a group's member ids as strings, plus two counts of non-registered LDAP member groups and
 * users, both starting at zero. It shares the contract name Group with GroupDTO.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    [DataContract(Name="Group")]
    public class GroupMembersDTO : DataTransferObject
    {
        public GroupMembersDTO()
        {
            MemberIds = new List<string>();
            NonRegisteredLdapMemberGroupCount = 0;
            NonRegisteredLdapMemberUserCount = 0;
        }

        [DataMember(Order = 1)]
        public List<string> MemberIds { get; set; }

        [DataMember(Order = 2)]
        public int NonRegisteredLdapMemberGroupCount { get; set; }

        [DataMember(Order = 3)]
        public int NonRegisteredLdapMemberUserCount { get; set; }
    }
}
