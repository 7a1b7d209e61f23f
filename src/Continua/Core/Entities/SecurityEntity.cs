using System.Collections.Generic;

namespace Continua.Core.Entities
{
    /// <summary>
    /// A user or a group: what an access control list entry grants permissions and roles to.
    /// </summary>
    public abstract class SecurityEntity : Entity<SecurityEntity>
    {
        protected SecurityEntity()
        {
            Groups = new List<Group>();
        }

        /// <summary>
        /// The groups this user or group is a direct member of.
        /// </summary>
        public virtual IList<Group> Groups { get; set; }
    }
}
