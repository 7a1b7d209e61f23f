/*
 * Lists the configuration's repositories as selectable options, ordered by name, keyed by Id, and
 * tagged "DVCS" when their plug-in is branch aware. A tag filter and then a display-name exclusion
 * list narrow the list. Finally an optional blank choice is placed at the top.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Extensions;

using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.PlugInOptionGetters {
    public partial class RepositoryPropertyValueOptionsGetter : IPlugInPropertyValueOptionsGetter {
        private readonly Configuration _config;

        public RepositoryPropertyValueOptionsGetter(Configuration config) {
            _config = config;
        }

        public IEnumerable<PlugInPropertyValueOption> GetValueOptions(
            System.Type targetType, System.Type pluginType = null, string tagFilter = null,
            string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false) {
            var repos =
                _config.Repositories
                    .OrderBy(x => x.Name)
                    .Select(x => new PlugInPropertyValueOption(x.Id.ToString(), x.Name, GetTags(x)));
            // Each tag string is split on commas and spaces and matched exactly, so tagFilter
            // "DVCS" keeps only branch-aware repositories; an empty tag splits into nothing and
            // never matches.
            if (!string.IsNullOrEmpty(tagFilter)) {
                repos = repos.Where(x => x.Tag.Split(new[] { ',', ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Contains(tagFilter));
            }
            if (!string.IsNullOrWhiteSpace(excludeDisplayNames)) {
                var excludeDisplayNamesArray =
                    excludeDisplayNames.SplitWithDelimiters(new[] { ',' }, '"', '\0', System.StringSplitOptions.RemoveEmptyEntries, true, true).ToArray();
                if (excludeDisplayNamesArray.Length > 0)
                    repos = repos.Where(x => excludeDisplayNamesArray.All(excludeValue
                        => !x.DisplayName.Equals(excludeValue, System.StringComparison.OrdinalIgnoreCase)));
            }
            var repoList = repos.ToList();
            // The blank entry, keyed by an empty string, is inserted after filtering, so exclusion
            // can never remove it and it always comes first.
            if(blankSelectionText != null) { // Value may be null or empty string, it doesn't matter
                repoList.Insert(0, new PlugInPropertyValueOption(string.Empty, blankSelectionText));
            }
            return repoList;
        }

        /// <summary>
        /// Repositories whose plug-in is branch aware are tagged "DVCS", which visibility rules test for.
        /// </summary>
        private static string GetTags(Repository repository) {
            // GetType tests the plug-in's runtime type, so a subclass of a branch-aware plug-in is
            // also tagged.
            return repository.PlugIn.GetType().Inherits<BranchAwareVersionControlPlugIn>() ? "DVCS" : string.Empty;
        }
    }
}
