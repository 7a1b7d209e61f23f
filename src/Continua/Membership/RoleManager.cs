using System.Collections.Generic;
using System.Linq;
using Continua.Core.Entities;

namespace Continua.Membership
{
    /// <summary>
    /// The roles of core_role, with the permissions each grants.
    /// </summary>
    internal class RoleManager : IRoleManager
    {
        private readonly ISession _session;

        public RoleManager(ISession session)
        {
            _session = session;
        }

        public IEnumerable<Role> GetRoles()
        {
            return _session.Database.Query<Role>().OrderBy(x => x.Name).ToList();
        }
    }
}
