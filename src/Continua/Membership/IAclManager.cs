using System;
using System.Collections.Generic;
using Continua.Common.Membership;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;

namespace Continua.Membership
{
    /// <summary>
    /// Reads and writes the access control lists of projects and configurations.
    /// </summary>
    public interface IAclManager
    {
        /// <summary>
        /// Null when the securable has no access control list.
        /// </summary>
        AccessControlList GetAclForSecurableById(Guid securableId);

        void CopyAclEntries(Guid fromSecurableId, Guid toSecurableId);

        void ClearPermissionsCache();

        void CreateOrUpdateACLEntry(SecurityEntity securityEntity, ISecurable securable, IEnumerable<PermissionAssignment> permissions, IEnumerable<Role> roles, bool replaceExisting, bool saveChanges);
    }
}
