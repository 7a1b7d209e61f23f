/*
 * Declares one call that returns the stored roles as a sequence.
 */
using System.Collections.Generic;
using Continua.Core.Entities;

namespace Continua.Membership
{
    public interface IRoleManager
    {
        IEnumerable<Role> GetRoles();
    }
}
