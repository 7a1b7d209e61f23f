/*
 * Lowers the requested names and compares them with each stored user name, also lowered. This is
 * done either for a single user or, for repository user names, in one query over a list with
 * duplicates removed.
 */
using System.Collections.Generic;
using System.Linq;
using Continua.Core.Entities;

namespace Continua.Membership
{
    /// <summary>
    /// Finds the users of core_user that are not archived; user names match ignoring case.
    /// </summary>
    internal class UserManager : IUserManager
    {
        private readonly ISession _session;

        public UserManager(ISession session)
        {
            _session = session;
        }

        public bool TryGetUserByUserName(string userName, out User user)
        {
            var lower = (userName ?? string.Empty).ToLower();
            user = _session.Database.Query<User>().FirstOrDefault(x => x.UserName.ToLower() == lower && !x.Archived);
            return user != null;
        }

        public IEnumerable<User> GetUsersByRepoUserNames(IEnumerable<string> repositoryUserNames)
        {
            // Null names are dropped and duplicates removed, so the query's list holds each
            // lowered name once; for example, "Dev", "dev" and null become just "dev".
            var lower = repositoryUserNames.Where(x => x != null).Select(x => x.ToLower()).Distinct().ToList();
            // When no names are left, the query is skipped entirely.
            if (lower.Count == 0)
                return new List<User>();
            return _session.Database.Query<User>().Where(x => lower.Contains(x.UserName.ToLower()) && !x.Archived).ToList();
        }
    }
}
