/*
 * Declares a try-style group lookup by name: a bool result plus the group as an out value.
 */
using Continua.Core.Entities;

namespace Continua.Membership
{
    public interface IGroupManager
    {
        bool TryGetGroupByName(string name, out Group group);
    }
}
