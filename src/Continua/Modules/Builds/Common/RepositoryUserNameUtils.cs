using System.Text.RegularExpressions;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Repository User Name Utils for transforming user names used internally in a repository config to be more user friendly when it is displayed.
    /// </summary>
    public static class RepositoryUserNameUtils
    {
        /// <summary>
        /// The name must be exactly "ContinuaCI[" followed by 16 word characters and "]", with
        /// nothing before or after it.
        /// </summary>
        private const string _usernamePattern = @"^ContinuaCI\[(?<configid>\w{16})\]$";

        private static readonly Regex usernameRegex = new Regex(_usernamePattern, RegexOptions.Compiled);

        /// <summary>
        /// Converts username such as ContinuaCI[0123456789ABCDEF] (used in a Repository Config) to ContinuaCI which is more user friendly when it is displayed in the UI.
        /// </summary>
        /// <param name="username"></param>
        /// <returns></returns>
        public static string FixSystemUserNameForDisplay(string username)
        {
            // Null, empty and whitespace input are returned unchanged.
            if (string.IsNullOrWhiteSpace(username))
            {
                return username;
            }

            // The match is made on the trimmed text, but a name that does not match is returned
            // untrimmed.
            return usernameRegex.Match(username.Trim()).Success ? "ContinuaCI" : username;
        }
    }
}
