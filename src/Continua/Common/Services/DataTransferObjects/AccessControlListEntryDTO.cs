using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.DTO;

namespace Continua.Common.Services.DataTransferObjects
{
    /// <summary>
    /// One entry of a securable's access control list: the user or group, the permissions it is
    /// allowed and denied by name, and its roles.
    /// </summary>
    [DataContract( Name = "AccessControlListEntry" )]
    public class AccessControlListEntryDTO : DataTransferObject
    {
        public AccessControlListEntryDTO()
        {
            AllowedPermissions = new List<string>();
            DeniedPermissions = new List<string>();
            Roles = new List<EntityDTO>();
        }

        [DataMember( Order = 1 )]
        public Guid Id { get; set; }

        [DataMember( Order = 2 )]
        public EntityDTO SecurityEntity { get; set; }

        [DataMember( Order = 3 )]
        public IList<string> AllowedPermissions { get; set; }

        [DataMember( Order = 4 )]
        public IList<string> DeniedPermissions { get; set; }

        [DataMember( Order = 5 )]
        public IList<EntityDTO> Roles { get; set; }
    }
}
