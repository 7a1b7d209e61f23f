using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web
{
    /// <summary>
    /// A web user with the permissions the server grants them; a role is held when a permission
    /// matches it.
    /// </summary>
    public class ContinuaPrincipal : IPrincipal
    {
        public ContinuaPrincipal(ContinuaIdentity identity, IList<PermissionDTO> permissions)
        {
            Identity = identity;
            Permissions = permissions ?? new List<PermissionDTO>();
        }

        public IIdentity Identity { get; }

        public IList<PermissionDTO> Permissions { get; }

        public CultureInfo UICulture { get; set; }

        public bool IsInRole(string role)
        {
            return Permissions.Any(p => p.IsAdmin || p.Matches(role));
        }
    }
}
