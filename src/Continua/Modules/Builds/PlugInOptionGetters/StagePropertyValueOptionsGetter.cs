/*
 * Offers the latest configuration's stages as options in StageOrder, each keyed by an edit id or
 * stage id. Names in the exclusion list are removed, and an optional blank choice is placed first.
 */
using Continua.API.PlugIns;
using Continua.Shared.Extensions;

using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.PlugInOptionGetters {
    public class StagePropertyValueOptionsGetter : IPlugInPropertyValueOptionsGetter {
        private readonly Configuration _config;

        public StagePropertyValueOptionsGetter(Configuration config) {
            _config = config;
        }

        public IEnumerable<PlugInPropertyValueOption> GetValueOptions(
            System.Type targetType, System.Type pluginType = null, string tagFilter = null,
            string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false) {
            var options =
                _config.Latest.Stages.OrderBy(x => x.StageOrder)
                    .Select(
                        x =>
                            new PlugInPropertyValueOption(
                                (x.StageEditId == System.Guid.Empty ? x.Id : x.StageEditId).ToString(), x.Name));
            if (!string.IsNullOrWhiteSpace(excludeDisplayNames)) {
                var excludeDisplayNamesArray =
                    excludeDisplayNames.SplitWithDelimiters(new[] { ',' }, '"', '\0', System.StringSplitOptions.RemoveEmptyEntries, true, true).ToArray();
                if(excludeDisplayNamesArray.Length > 0)
                options = options.Where(x => excludeDisplayNamesArray.All(excludeValue
                    => !x.DisplayName.Equals(excludeValue, System.StringComparison.OrdinalIgnoreCase)));
            }
            var optionList = options.ToList();
            if(blankSelectionText != null) { // Value may be null or empty string, it doesn't matter
                // Unlike the repository getter, the blank entry's key is the empty Guid rather
                // than an empty string; it is added after exclusion, so it cannot be filtered out.
                optionList.Insert(0, new PlugInPropertyValueOption(System.Guid.Empty.ToString(), blankSelectionText));
            }
            return optionList;
        }
    }
}
