/*
 * Builds the pick-list for choosing a build configuration. Each configuration returned by the
 * configuration manager becomes an option keyed by its Id and labelled with project and
 * configuration names. Labels named in the exclusion list are dropped, then the lazy query is
 * materialised into an array.
 */
using Continua.API.PlugIns;
using Continua.Shared.Extensions;

using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.PlugInOptionGetters {
    public class ConfigurationPropertyValueOptionsGetter : IPlugInPropertyValueOptionsGetter {
        private readonly IConfigurationManager _configurationManager;

        public ConfigurationPropertyValueOptionsGetter(IConfigurationManager configurationManager) {
            _configurationManager = configurationManager;
        }

        public IEnumerable<PlugInPropertyValueOption> GetValueOptions(
            System.Type targetType, System.Type pluginType = null, string tagFilter = null,
            string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false) {
            var configs =
                _configurationManager.GetViewableConfigs(null, -1)
                    .Select(
                        x => {
                            // Exclusion entries must match this whole combined label. For example,
                            // project Web and configuration Nightly give "Web : Nightly", so
                            // excluding just "Nightly" removes nothing.
                            var displayName = x.ProjectName + " : " + x.ConfigurationName;
                            return new PlugInPropertyValueOption(x.Id.ToString(), displayName);
                        });
            if (!string.IsNullOrWhiteSpace(excludeDisplayNames)) {
                var excludeDisplayNamesArray =
                    excludeDisplayNames.SplitWithDelimiters(new[] { ',' }, '"', '\0', System.StringSplitOptions.RemoveEmptyEntries, true, true).ToArray();
                // An option is kept only if it equals none of the entries, ignoring case; if
                // splitting leaves no entries, every option is kept.
                if(excludeDisplayNamesArray.Length > 0)
                configs = configs.Where(x => excludeDisplayNamesArray.All(excludeValue
                    => !x.DisplayName.Equals(excludeValue, System.StringComparison.OrdinalIgnoreCase)));
            }
            return configs.ToArray();
        }
    }
}
