using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.Shared.Extensions;

namespace Continua.Common.Services.DataTransferObjects {
    /// <summary>
    /// Contains permissions for a particular security context
    /// </summary>
    [DataContract(Name = "UserSecurity")]
    public class UserSecurityDTO {
        public UserSecurityDTO()
            : this(Guid.Empty, null) {}

        /// <summary>
        /// Construct an instance of <see cref="UserSecurityDTO"/>
        /// </summary>
        public UserSecurityDTO(Guid securableId, IList<string> permissions) {
            // Permissions are copied into a new list. A null argument yields an empty list, and
            // later changes to the caller's list are not seen here.
            SecurableId = securableId;
            Permissions = new List<string>();

            if(permissions != null)
                Permissions.AddRange(permissions);
        }

        /// <summary>
        /// Unique id of the one or more securables with the same permissions
        /// </summary>
        [DataMember(Order = 1)]
        public Guid SecurableId { get; set; }

        /// <summary>
        /// Permissions available for a particular security context
        /// </summary>
        [DataMember(Order = 2)]
        public IList<string> Permissions { get; set; }
    }
}
