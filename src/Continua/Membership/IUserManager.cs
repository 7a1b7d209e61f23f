using System.Collections.Generic;
using Continua.Core.Entities;

namespace Continua.Membership
{
    public interface IUserManager
    {
        bool TryGetUserByUserName(string userName, out User user);

        /// <summary>
        /// The users whose user names match the repository user names, ignoring case.
        /// </summary>
        IEnumerable<User> GetUsersByRepoUserNames(IEnumerable<string> repositoryUserNames);
    }
}
