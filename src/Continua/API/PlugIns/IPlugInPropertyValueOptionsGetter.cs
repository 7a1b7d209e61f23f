/*
 * Declares one query that returns the selectable value options for a target type, with optional
 * filters that default to null or false.
 */
using System.Collections.Generic;

namespace Continua.API.PlugIns
{
    public interface IPlugInPropertyValueOptionsGetter
    {
        IEnumerable<PlugInPropertyValueOption> GetValueOptions( System.Type targetType, System.Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false );
    }
}
