using System.Collections.Generic;
using Continua.Shared;
using Continua.Shared.Constants;

namespace Continua.Core.Entities
{
    /// <summary>
    /// The security entities that the server defines itself, with what may be done to them.
    /// </summary>
    public static class SystemDefinedEntities
    {
        public static readonly IList<SystemEntityPermission> SystemEntityPermissions = new List<SystemEntityPermission>
        {
            new SystemEntityPermission { Id = WellKnownID.User.System, IsSystemDefined = true, IsEditable = false, IsDeletable = false },
            new SystemEntityPermission { Id = WellKnownID.User.Guest, IsSystemDefined = true, IsEditable = true, IsDeletable = false },
            new SystemEntityPermission { Id = WellKnownID.User.Anonymous, IsSystemDefined = true, IsEditable = false, IsDeletable = false }
        };
    }
}
