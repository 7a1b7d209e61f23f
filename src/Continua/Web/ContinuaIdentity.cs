using System.Security.Principal;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Web
{
    /// <summary>
    /// The identity of a web user, carrying the server's user record.
    /// </summary>
    public class ContinuaIdentity : IIdentity
    {
        public ContinuaIdentity(PrincipalUserDTO user, bool isAuthenticated)
        {
            User = user;
            IsAuthenticated = isAuthenticated;
        }

        public PrincipalUserDTO User { get; }

        public string Name => User?.UserName ?? string.Empty;

        public string AuthenticationType => "Continua";

        public bool IsAuthenticated { get; }
    }
}
