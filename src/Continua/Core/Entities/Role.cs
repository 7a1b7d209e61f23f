using System.Collections.Generic;

namespace Continua.Core.Entities
{
    /// <summary>
    /// A named set of permissions that an access control list entry can assign.
    /// </summary>
    public class Role : Entity<Role>
    {
        public Role()
        {
            Permissions = new List<string>();
        }

        public virtual string Name { get; set; }

        /// <summary>
        /// The names of the permissions the role grants.
        /// </summary>
        public virtual IList<string> Permissions { get; set; }
    }
}
