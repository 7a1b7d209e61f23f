using System.Text.RegularExpressions;
using NuGet.Versioning;

namespace Continua.Modules.Builds.Actions
{
    internal static class NuGetInstallationHelper
    {
        /// <summary>
        /// Returns the version taken from the regex's "Version" group, else from its whole match,
        /// else from the parent folder name of the path. Never throws on bad input and falls back
        /// to 0.0. For C:\Tools\14.0\mstest.exe with no regex the result is 14.0.
        /// </summary>
        public static NuGetVersion GetVersionFromInstallationPath(string path, Regex extractVersionRegex = null)
        {
            string version = string.Empty;
            NuGetVersion nugetVersion;
            if (!string.IsNullOrWhiteSpace(path))
            {
                if (extractVersionRegex != null)
                {
                    var match = extractVersionRegex.Match(path);
                    if (match.Success)
                    {
                        Group g = match.Groups["Version"];
                        if (!g.Success)
                            g = match.Groups[0];
                        if (g.Success)
                        {
                            version = g.Value;
                        }
                    }
                }
                if (string.IsNullOrEmpty(version))
                {
                    // The segment between the last two backslashes is taken; with only one
                    // backslash, parentSeparatorIndex is -1 and the whole text before it is used.
                    var lastSeparatorIndex = path.LastIndexOf(@"\");
                    if (lastSeparatorIndex > -1)
                    {
                        var parentPath = path.Substring(0, lastSeparatorIndex);
                        var parentSeparatorIndex = parentPath.LastIndexOf(@"\");
                        version = parentPath.Substring(parentSeparatorIndex + 1);
                    }
                }
            }
            // Null, empty or whitespace becomes "0.0". Leading non-digits are stripped, so "v15"
            // becomes "15" and then "15.0". A value with no digits at all ends up as ".0", which
            // fails to parse and uses the fallback.
            version = string.IsNullOrWhiteSpace(version) ? "0.0" : version;
            //Weird inputs could start with any type of character.   Remove those until we find a digit
            while ((version.Length > 0 && !char.IsDigit(version[0])))
                version = version.Substring(1);
            //Validation requires at least two decimal notations. Add them if not present.
            if (version.IndexOf(".") < 0)
                version += ".0";
            if (!NuGetVersion.TryParse(version, out nugetVersion))
            {
                //Final backstop to ensure we don't throw exception for weird inputs
                nugetVersion = new NuGetVersion("0.0");
            }
            return nugetVersion;
        }
    }
}
