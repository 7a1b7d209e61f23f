/*
 * Builds the choices for a plug-in property that selects build events. It creates an instance of
 * the given plug-in type and asks it for its selectable events. Each event becomes an option
 * tagged by its stage and status flags. Options whose display names are listed for exclusion are
 * dropped, and the rest are returned sorted numerically by id.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Modules.Builds.API.EventHandlers.PlugIns
{
    public class BuildEventsPropertyValueOptionsGetter : EnumPlugInPropertyValueOptionsGetter
    {
        public BuildEventsPropertyValueOptionsGetter()
        {

        }

        /// <summary>
        /// Tags are appended in a fixed order, StageEvent before HasStatus; an event with neither
        /// flag gets an empty string.
        /// </summary>
        private static string GetTags(IBuildEventType buildEventType)
        { 
            string tags = string.Empty;
            if (buildEventType.IsStageEvent)
            {
                tags = tags.AppendWithDelimiter("StageEvent");
            }
            if (buildEventType.HasStatus)
            {
                tags = tags.AppendWithDelimiter("HasStatus");
            }
            return tags;
        }

        public override IEnumerable<PlugInPropertyValueOption> GetValueOptions(Type targetType, Type pluginType = null, string filter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false)
        {
            // A null type, or one whose new instance is not a selectable build event plug-in,
            // yields no options.
            if (pluginType == null ||
                System.Activator.CreateInstance(pluginType) is not ISelectableBuildEventHandlerPlugIn plugIn)
            {
                return Array.Empty<PlugInPropertyValueOption>();
            }

            IEnumerable<PlugInPropertyValueOption> valueOptions =
                plugIn.GetSelectableEvents(filter: filter).Select(x =>
                    new PlugInPropertyValueOption(x.Value.ToString(), x.DisplayName, GetTags(x)));

            if (!string.IsNullOrWhiteSpace(excludeDisplayNames))
            {
                var excludeDisplayNamesArray = excludeDisplayNames.SplitWithDelimiters(new[] { ',' }, '\"').ToArray();

                if (excludeDisplayNamesArray.Any())
                {
                    // Exclusion compares display names, not values, ignoring case.
                    valueOptions = valueOptions.Where(
                            x => !excludeDisplayNamesArray.Any(excludeValue => x.DisplayName.Equals(excludeValue, StringComparison.OrdinalIgnoreCase)));
                }
            }

            // Ids are the event values as text, so they are parsed before sorting; for example,
            // "10" then sorts after "2" instead of before it.
            return valueOptions.OrderBy(x => int.Parse(x.Id)).ToArray();
        }
    }
}
