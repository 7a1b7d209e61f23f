/*
 * Builds the choices offered for a build action property from the namespaces of registered
 * property collectors. The base getter creates the plug-in type to read its collector pattern,
 * keeps the matching namespaces that are not excluded, and drops duplicates. The versioned getter
 * reorders those choices newest version first, using a version number found in each namespace, and
 * appends a final "Custom" choice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Properties;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using NuGet.Versioning;

namespace Continua.Modules.Builds.API.Actions
{
    public class BaseCollectorPropertyValueOptionsGetter : IPlugInPropertyValueOptionsGetter
    {
        private readonly IPropertyCollectorManager _propertyCollectorManager;
        
        public BaseCollectorPropertyValueOptionsGetter(IPropertyCollectorManager propertyCollectorManager)
        {
            _propertyCollectorManager = propertyCollectorManager;
        }

        /// <summary>
        /// Each option uses the collector namespace as both its id and its display name. A missing
        /// plug-in type, or one that is not a BuildExecuteAction, yields a single option with an
        /// empty id and name instead.
        /// </summary>
        public virtual IEnumerable<PlugInPropertyValueOption> GetValueOptions(Type targetType, Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false)
        {
            BuildExecuteAction pluginInstance;
            if (pluginType == null ||
                (pluginInstance = Activator.CreateInstance(pluginType) as BuildExecuteAction) == null)
                return new PlugInPropertyValueOption[] { new PlugInPropertyValueOption(string.Empty, string.Empty) };

            var collectors = _propertyCollectorManager.GetPropertyCollectors(true);

            // A non-empty tag filter is substituted into any {0} placeholder of the plug-in's
            // pattern, and matching ignores case.
            var collectorRegex = new Regex(string.IsNullOrEmpty(tagFilter) ? pluginInstance.PropertyCollectorPattern : string.Format(pluginInstance.PropertyCollectorPattern, tagFilter), RegexOptions.IgnoreCase);

            var valueList = new List<PlugInPropertyValueOption>();

            // A blank value excludes nothing; otherwise the entries are split on commas and later
            // compared to namespaces ignoring case.
            string[] excludeValues = (string.IsNullOrWhiteSpace(excludeDisplayNames) ? new string[] { } : excludeDisplayNames.SplitWithDelimiters(new[] {','}, '"', '\0', StringSplitOptions.RemoveEmptyEntries, true, true).ToArray());

            foreach (var collector in collectors)
            {
                if (!collectorRegex.IsMatch(collector.Namespace))
                    continue;

                // If there is an excludeValues that verifies excludeValue == namespace then exclude it
                if (excludeValues.Length != 0 && excludeValues.Any(excludeValue => string.Compare(collector.Namespace, excludeValue, StringComparison.OrdinalIgnoreCase) == 0))
                    continue;

                // Add value only if it was not already added
                if (!valueList.Exists(x => x.Id == collector.Namespace))
                    valueList.Add(new PlugInPropertyValueOption(collector.Namespace, collector.Namespace));
            }

            return valueList;
        }
    }

    public class VersionedCollectorPropertyValueOptionsGetter : BaseCollectorPropertyValueOptionsGetter
    {
        /// <summary>
        /// Matches a leading segment that starts with a non-digit and ends at a dot, such as
        /// "Tools." in "Tools.2.1"; the next field matches a trailing segment such as ".Net".
        /// </summary>
        private static readonly Regex _startNonVersionFragmentRegex = new Regex(@"^\D[^\.]*\.", RegexOptions.Compiled);
        private static readonly Regex _endNonVersionFragment = new Regex(@"\.\D[^\.]*$", RegexOptions.Compiled);

        public VersionedCollectorPropertyValueOptionsGetter(IPropertyCollectorManager propertyCollectorManager) : base(propertyCollectorManager)
        {
        }

        public override IEnumerable<PlugInPropertyValueOption> GetValueOptions(Type targetType, Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false)
        {
            // Each display name is trimmed one segment at a time, first from the front and then
            // from the back, until it parses as a version. For example, "MSBuild.15.0.Tools"
            // becomes "15.0" when the longer forms do not parse. Names with no parsable part get
            // major version int.MaxValue, so they sort ahead of every versioned name, and ties
            // keep collector order because the sort is stable.
            var fields = base.GetValueOptions(targetType, pluginType, tagFilter, blankSelectionText, excludeDisplayNames, isRequired)
                .OrderByDescending(x =>
                {
                    var versionFragment = x.DisplayName;
                    SemanticVersion nextVersion;
                    while (!SemanticVersionUtils.TryParseNonStrict(versionFragment, out nextVersion) && _startNonVersionFragmentRegex.IsMatch(versionFragment))
                    {
                        versionFragment = versionFragment.GetRestAfterFirst(".");
                    }
                    while (!SemanticVersionUtils.TryParseNonStrict(versionFragment, out nextVersion) && _endNonVersionFragment.IsMatch(versionFragment))
                    {
                        versionFragment = versionFragment.GetAllBeforeLast(".");
                    }
                    //Need this to make sure it creates one if one could not be parsed
                    if (!SemanticVersionUtils.TryParseNonStrict(versionFragment, out nextVersion))
                        nextVersion = new SemanticVersion(int.MaxValue, 0, 0);
                    return nextVersion;
                })
                .ToList();

            // Custom is added after sorting so it always comes last.
            fields.Add(new PlugInPropertyValueOption("Custom", "Custom"));
            return fields;
        }
    }
}
