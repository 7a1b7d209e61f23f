using System;
using System.Text.RegularExpressions;

namespace Continua.Shared.Utils
{
    public class GitRepositoryUtils
    {
        // To check if it a valid git URL or not
        public static bool IsValidRemoteGitUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            // case 1: URL with protocol (e.g., https://, ssh://, git://)
            if (url.Contains("://"))
            {
                if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri))
                {
                    return false;
                }

                // Validate protocol and host
                var isValidProtocol = uri.Scheme.ToLowerInvariant() switch
                {
                    "http" or "https" or "ssh" or "git" => true,
                    _ => false
                };

                return uri.IsAbsoluteUri && !string.IsNullOrEmpty(uri.Host) && isValidProtocol;
            }

            // case 2: SCP-like syntax (e.g., git@github.com:user/repo.git)
            var scpPattern = "^([A-Za-z0-9._%+-]+@)?[A-Za-z0-9-]+(\\.[A-Za-z0-9-]+)+:\\S+$";
            var scpMatch = Regex.Match(url, scpPattern, RegexOptions.IgnorePatternWhitespace);

            if (scpMatch.Success)
            {
                // Path should not contain ".." (traversal attempt)
                string path = url.Substring(url.IndexOf(':') + 1);
                // Rejects paths that start with "/.." or "../", contain "/../", end with "/..",
                // or are exactly "..".
                if (path.StartsWith("/..") || path.StartsWith("../") || path.Contains("/../") || path.EndsWith("/..") || path == "..")
                {
                    return false;
                }

                return true;
            }

            return false;
        }
    }
}
