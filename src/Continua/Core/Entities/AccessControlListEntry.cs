using System.Collections.Generic;
using Continua.Common.Membership;

namespace Continua.Core.Entities
{
    /// <summary>
    /// The permissions and roles that one user or group has on a securable.
    /// </summary>
    public class AccessControlListEntry : Entity<AccessControlListEntry>
    {
        public AccessControlListEntry()
        {
            Permissions = new List<PermissionAssignment>();
            Roles = new List<Role>();
        }

        public virtual SecurityEntity Entity { get; set; }

        public virtual IList<PermissionAssignment> Permissions { get; set; }

        public virtual IList<Role> Roles { get; set; }
    }
}
