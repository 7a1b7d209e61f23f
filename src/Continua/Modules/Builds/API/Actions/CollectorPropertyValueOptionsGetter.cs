/*
 * Returns the choices for a collector property. It takes the base class's options, sorts them, and
 * ends the list with a fixed "Custom" entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.API.PlugIns;
using Continua.Properties;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.API.Actions
{
    public class CollectorPropertyValueOptionsGetter : BaseCollectorPropertyValueOptionsGetter
    {
        public CollectorPropertyValueOptionsGetter(IPropertyCollectorManager propertyCollectorManager)
            : base(propertyCollectorManager)
        {
        }

        public override IEnumerable<PlugInPropertyValueOption> GetValueOptions(Type targetType, Type pluginType = null, string tagFilter = null, string blankSelectionText = null,  string excludeDisplayNames = null, bool isRequired = false)
        {
            var options = base.GetValueOptions(targetType, pluginType, tagFilter, blankSelectionText, excludeDisplayNames, isRequired);
            var comparer = new NaturalComparer();
            // Options are ordered by display name, descending, using NaturalComparer.
            var result = options.OrderByDescending(x => x.DisplayName, comparer).ToList();
            // The entry is added after sorting, so "Custom" is always last, even when the base
            // returns no options.
            result.Add(new PlugInPropertyValueOption("Custom", "Custom"));
            return result;
        }
    }
}
