/*
 * Maps each BuildHistoryFilterType to its display text (label, description and tooltip) and turns
 * enum names into camel-cased string keys. The text lives in three static dictionaries that are
 * only read after initialisation. Lookups for an enum value with no entry return an empty string
 * instead of throwing. Keys from GetKey, GetFilterKeys, GetFilterLabels and GetFilterDescriptions
 * all use the same ToString().ToCamelCase() conversion, so they line up with one another.
 */
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.Common
{
    /// <summary>
    /// Extension methods for <see cref="BuildHistoryFilterType"/>
    /// </summary>
    public static class BuildHistoryFilters
    {
        /// <summary>
        /// Short label per filter type. A member missing here is also missing from GetFilterLabels.
        /// </summary>
        private static readonly Dictionary<BuildHistoryFilterType, string> _filterLabels = new Dictionary<BuildHistoryFilterType, string> {
            {BuildHistoryFilterType.Tag, "Build Tag" },
            {BuildHistoryFilterType.RepositoryBranch, "Repo/Branch" },
            {BuildHistoryFilterType.StartedBy, "Started By" },
            {BuildHistoryFilterType.Status, "Status" },
            {BuildHistoryFilterType.Version, "Version" }
        };

        /// <summary>
        /// Longer wording than the labels for RepositoryBranch and Version. The other entries
        /// repeat the label text.
        /// </summary>
        private static readonly Dictionary<BuildHistoryFilterType, string> _filterDescriptions = new Dictionary<BuildHistoryFilterType, string> {
            {BuildHistoryFilterType.Tag, "Build Tag" },
            {BuildHistoryFilterType.RepositoryBranch, "Repository Name or Branch" },
            {BuildHistoryFilterType.StartedBy, "Started By" },
            {BuildHistoryFilterType.Status, "Status" },
            {BuildHistoryFilterType.Version, "Version (Build #)" }
        };

        /// <summary>
        /// Display text only. No search matching is done in this class.
        /// </summary>
        private static readonly Dictionary<BuildHistoryFilterType, string> _filterToolTips = new Dictionary<BuildHistoryFilterType, string> {
            {BuildHistoryFilterType.Tag, "Enter one or more search words separated by spaces. Builds which contain tags matching ALL words will be displayed." },
            {BuildHistoryFilterType.RepositoryBranch, "Enter one or more search words separated by spaces. Builds which contain repository names or branch names matching ALL words will be displayed" },
            {BuildHistoryFilterType.StartedBy, "Enter search text. Builds started by a user with full name (first name and last name), or trigger with name, which contains the full text entered will be displayed" },
            {BuildHistoryFilterType.Status, "Enter search text. Builds with a status which contains the full text entered will be displayed" },
            {BuildHistoryFilterType.Version, "Enter search text. Builds with a version which contains the full text entered will be displayed" }
        };

        public static string GetDescription(this BuildHistoryFilterType filterType)
        {
            // TryGetValue falls back to string.Empty, so an unmapped value yields an empty
            // description.
            return _filterDescriptions.TryGetValue(filterType, out string description) ? description : string.Empty;
        }

        public static string GetLabel(this BuildHistoryFilterType filterType)
        {
            return _filterLabels.TryGetValue(filterType, out string description) ? description : string.Empty;
        }

        public static string GetToolTip(this BuildHistoryFilterType filterType)
        {
            return _filterToolTips.TryGetValue(filterType, out string description) ? description : string.Empty;
        }

        /// <summary>
        /// Parses the name case-insensitively, so "repositorybranch" gives the RepositoryBranch
        /// tooltip. Null or unparseable text returns an empty string.
        /// </summary>
        public static string GetToolTip(string filterTypeString)
        {
            return Enum.TryParse(filterTypeString, true, out BuildHistoryFilterType buildHistoryFilterType) ? buildHistoryFilterType.GetToolTip() : string.Empty;
        }

        /// <summary>
        /// Converts a <see cref="BuildHistoryFilterType"/> enum value to a key by camel casing to string. 
        /// </summary>
        /// <param name="filterType"></param>
        /// <returns></returns>
        public static string GetKey(this BuildHistoryFilterType filterType)
        {
            // Uses the same conversion as GetFilterKeys, so this key matches one of its entries.
            return filterType.ToString().ToCamelCase();
        }

        /// <summary>
        /// Gets list of filter keys available.
        /// </summary>
        /// <returns></returns>
        public static IList<string> GetFilterKeys()
        {
            // Built from the enum itself, not from the dictionaries, so it includes every member,
            // even one with no label or description.
            return Enum.GetNames(typeof(BuildHistoryFilterType)).Select(x => x.ToCamelCase()).ToList();
        }

        /// <summary>
        /// Gets a list of filter labels available.
        /// </summary>
        public static IDictionary<string, string> GetFilterLabels()
        {
            // Keys are converted the same way as GetKey, so callers can look up a label by filter
            // key.
            return _filterLabels.ToDictionary(x => x.Key.ToString().ToCamelCase(), x => x.Value);
        }

        /// <summary>
        /// Gets a list of filter descriptions available.
        /// </summary>
        public static IDictionary<string, string> GetFilterDescriptions()
        {
            // Contains only members present in _filterDescriptions, keyed the same way as
            // GetFilterLabels.
            return _filterDescriptions.ToDictionary(x => x.Key.ToString().ToCamelCase(), x => x.Value);
        }
    }
}
