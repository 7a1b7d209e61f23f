using System;
using System.Text.RegularExpressions;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// Represents a compiled P4 view map pattern <see cref="ViewMap"/>
    /// Converts a path with depot wildcards syntax to a regular expression held in <see cref="ViewMapRegex"/>
    /// </summary>
    public class PerforceViewMapPattern
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PerforceViewMapPattern"/> class.
        /// </summary>
        /// <param name="viewMap">The view map.</param>
        public PerforceViewMapPattern(string viewMap)
        {
            ViewMap = viewMap;
            var pattern = ViewMapToPattern(viewMap);
            // The pattern is not anchored, so it matches anywhere inside a depot path, and it
            // ignores case.
            ViewMapRegex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
            ViewMapStart = GetStartBeforeWildCards(viewMap);
        }

        /// <summary>
        /// Gets or sets the view map.
        /// </summary>
        /// <value>The view map.</value>
        public string ViewMap { get; set; }

        /// <summary>
        /// Gets or sets the view map regex.
        /// </summary>
        /// <value>The view map regex.</value>
        public Regex ViewMapRegex { get; set; }

        /// <summary>
        /// Gets or sets the view map start.
        /// </summary>
        /// <value>The view map start.</value>
        public string ViewMapStart { get; set; }

        /// <summary>
        /// View maps to pattern.
        /// </summary>
        /// <param name="viewMap">The view map.</param>
        /// <returns>System.String.</returns>
        private string ViewMapToPattern(string viewMap)
        {
            // Each wildcard is first swapped for a random marker so that Regex.Escape cannot touch
            // it. The markers go back in as regex syntax only after escaping, so "..." and "*"
            // never turn into literal matches.
            var doubleDotReplace = string.Format(@"__{0}_TDOT_{1}__", Guid.NewGuid().ToQuarterString(), Guid.NewGuid().ToQuarterString());
            var singleDotReplace = string.Format(@"__{0}_STAR_{1}__", Guid.NewGuid().ToQuarterString(), Guid.NewGuid().ToQuarterString());
            var pattern = Regex.Replace(Regex.Escape(viewMap.Replace("...", doubleDotReplace).Replace("*", singleDotReplace))
                    .Replace("%40", "@")
                    .Replace("%23", "\\#")
                    .Replace("%2A", "\\*")
                    .Replace("%25", "%"), "%%\\d", ".*")
                .Replace(doubleDotReplace, ".*")
                .Replace(singleDotReplace, @"[^/]*");

            return pattern;
        }

        /// <summary>
        /// Gets the start before wild cards.
        /// </summary>
        /// <param name="viewMap">The view map.</param>
        /// <returns>System.String.</returns>
        private string GetStartBeforeWildCards(string viewMap)
        {
            // Null, empty and whitespace-only maps are returned unchanged.
            if (string.IsNullOrWhiteSpace(viewMap))
            {
                return viewMap;
            }

            // Any '.', not just "...", ends the prefix, so "//depot/a.txt" gives "//depot/a". A
            // '%' also ends it, because of positional tokens and escapes.
            int index = viewMap.IndexOfAny(new char[]{ '*', '.', '%' });
            if (index < 0)
            {
                return viewMap;
            }

            return viewMap.Substring(0, index);
        }
    }
}
