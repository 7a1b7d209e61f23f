using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using System.Text.RegularExpressions;
using Continua.Shared.Utils;
using Continua.Shared.Extensions;
using NuGet.Versioning;


namespace Continua.Modules.Builds.PropertyCollectors
{
    /// <summary>
    /// Supplies the .NET Core SDK or runtime versions offered for selection in build settings,
    /// newest first, followed by a "Custom" entry.
    /// </summary>
    public class DotNetReleasePropertyValueOptionsGetter : IPlugInPropertyValueOptionsGetter
    {
        /// <summary>
        /// Matches a leading fragment that starts with a non-digit and runs up to the first dot,
        /// e.g. "Default." or "v.".
        /// </summary>
        private static Regex _startNonVersionFragmentRegex = new Regex(@"^\D[^\.]*\.", RegexOptions.Compiled);
        /// <summary>
        /// Matches a trailing fragment after the last dot that starts with a non-digit, e.g.
        /// ".preview".
        /// </summary>
        private static Regex _endNonVersionFragment = new Regex(@"\.\D[^\.]*$", RegexOptions.Compiled);
        public DotNetReleasePropertyValueOptionsGetter()
        {
        }

        public IEnumerable<PlugInPropertyValueOption> GetValueOptions(Type targetType, Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false)
        {
            // With no tag filter it is unknown whether SDK or runtime versions are wanted, so no
            // options are returned at all, not even "Custom".
            if (string.IsNullOrWhiteSpace(tagFilter))
            {
                return new List<PlugInPropertyValueOption>();
            }

            DotNetReleaseVersionReader.VersionType versionType;
            // Only "sdk" and "runtime" are accepted, in any letter case; any other tag gives an
            // empty list.
            switch (tagFilter.ToLower())
            {
                case "sdk":
                    versionType = DotNetReleaseVersionReader.VersionType.sdk;
                    break;
                case "runtime":
                    versionType = DotNetReleaseVersionReader.VersionType.runtime;
                    break;
                default:
                    return new List<PlugInPropertyValueOption>();
            }

            //get distinct version strings
            var versionStrings = DotNetReleaseVersionReader.GetVersions(versionType).Distinct();

            //map version strings to PlugInPropertyValueOption objects
            var versions = new List<PlugInPropertyValueOption>();
            // Excluded names are split on commas, with double quotes allowing a name that itself
            // contains a comma.
            var excludedNames = string.IsNullOrWhiteSpace(excludeDisplayNames)
                ? new string[0]
                : excludeDisplayNames.SplitWithDelimiters(new char[] { ',' }, '"', '\0', StringSplitOptions.RemoveEmptyEntries, true, true).ToArray();
            foreach (string version in versionStrings)
            {
                // Names are compared without regard to case, so "default" also excludes "Default".
                if (excludedNames.Length == 0 || !excludedNames.Any(excludeValue => version.Equals(excludeValue, StringComparison.OrdinalIgnoreCase)))
                {
                    versions.Add(new PlugInPropertyValueOption(version, version));
                }
            }

            //sort the options
            var sortedVersions = versions.OrderByDescending(x =>
            {
                // Only the sort key is trimmed; the option keeps its full display text.
                string displayName = x.DisplayName;
                //remove fragments that are not in the version string until we can parse or there are no more to remove
                while (!SemanticVersionUtils.TryParseNonStrict(displayName,out _) && _startNonVersionFragmentRegex.IsMatch(displayName))
                {
                    // Each pass removes one leading fragment, e.g. "rc.3.1.100" becomes "3.1.100",
                    // until the text parses or no such fragment remains.
                    displayName = displayName.GetRestAfterFirst(".");
                }
                //remove fragments different length version string until we can parse or there are no more to remove
                while (!SemanticVersionUtils.TryParseNonStrict(displayName,out _) && _endNonVersionFragment.IsMatch(displayName))
                {
                    // Each pass removes one trailing fragment, e.g. "3.1.100.preview" becomes
                    // "3.1.100".
                    displayName = displayName.GetAllBeforeLast(".");
                }

                SemanticVersion version;

                //If we were able to remove all fragments until we can parse, use that version. Otherwise use the highest to push this entry to the top of the results.
                if (!SemanticVersionUtils.TryParseNonStrict(displayName, out version))
                {
                    // Text that never parses, such as "Default", gets major version int.MaxValue,
                    // so the descending sort puts it above every real version.
                    version = new SemanticVersion(int.MaxValue, 0, 0);
                }

                return version;
            }).ToList();

            //add a custom option
            sortedVersions.Add(new PlugInPropertyValueOption("Custom", "Custom"));

            return sortedVersions;
        }
    }
}
