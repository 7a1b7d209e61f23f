/*
 * Looks up one group by name through the session's database, lowering both the given name and each
 * stored name so case is ignored, and takes the first match.
 */
using System.Linq;
using Continua.Core.Entities;

namespace Continua.Membership
{
    /// <summary>
    /// Finds the groups of core_group; names match ignoring case.
    /// </summary>
    internal class GroupManager : IGroupManager
    {
        private readonly ISession _session;

        public GroupManager(ISession session)
        {
            _session = session;
        }

        public bool TryGetGroupByName(string name, out Group group)
        {
            // A null name is turned into an empty string, so ToLower is never called on null.
            var lower = (name ?? string.Empty).ToLower();
            group = _session.Database.Query<Group>().FirstOrDefault(x => x.Name.ToLower() == lower);
            return group != null;
        }
    }
}
