using System;
using System.Collections.Generic;

namespace Continua.Core.Entities
{
    /// <summary>
    /// The access control entries of one securable (a project or a configuration).
    /// </summary>
    public class AccessControlList : Entity<AccessControlList>
    {
        public AccessControlList()
        {
            Entries = new List<AccessControlListEntry>();
        }

        /// <summary>
        /// The id of the project or configuration the list belongs to; Guid.Empty for the server
        /// as a whole.
        /// </summary>
        public virtual Guid SecurableId { get; set; }

        public virtual IList<AccessControlListEntry> Entries { get; set; }
    }
}
