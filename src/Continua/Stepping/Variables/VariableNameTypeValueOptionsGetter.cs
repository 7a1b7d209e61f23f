/*
 * Lists variables as plug-in property options. Each option uses the variable name as its value and
 * a label made of the name followed by its element type, passed through DeCamelCase, in
 * parentheses. Filtering, sorting, exclusions and the empty case come from the base class.
 */
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
namespace Continua.Stepping.Variables
{
    public class VariableNameTypeValueOptionsGetter : VariableOptionsGetterBase
    {
        public VariableNameTypeValueOptionsGetter(VariableNamespace variableNamespace) : base(variableNamespace) { }

        public override System.Collections.Generic.IEnumerable<PlugInPropertyValueOption> GetValueOptions(System.Type targetType, System.Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false)
        {
            // Exclusions are matched against this label, so an excluded name must include the type
            // suffix.
            return GetValueOptions(targetType, x => new PlugInPropertyValueOption(x.Name, x.Name + " (" + x.ElementType.ToString().DeCamelCase() + ")"), pluginType, tagFilter, blankSelectionText, excludeDisplayNames, isRequired);
        }
    }
}
