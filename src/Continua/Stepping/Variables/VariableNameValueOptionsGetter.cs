/*
 * Lists variables as plug-in property options, using the bare variable name as both the value and
 * the display text. Filtering, sorting, exclusions and the empty case come from the base class.
 */
using Continua.API.PlugIns;
using Continua.Shared.Variables;
namespace Continua.Stepping.Variables
{
    public class VariableNameValueOptionsGetter : VariableOptionsGetterBase
    {
        public VariableNameValueOptionsGetter(VariableNamespace variableNamespace) : base(variableNamespace) { }

        public override System.Collections.Generic.IEnumerable<PlugInPropertyValueOption> GetValueOptions(System.Type targetType, System.Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false)
        {
            return GetValueOptions(targetType, x => new PlugInPropertyValueOption(x.Name, x.Name), pluginType, tagFilter, blankSelectionText, excludeDisplayNames, isRequired);
        }
    }
}
