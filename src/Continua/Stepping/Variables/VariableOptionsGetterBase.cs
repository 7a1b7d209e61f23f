/*
 * Builds the option list for plug-in properties that pick a variable. It takes all variables in
 * the namespace and drops Expression variables. When the tag filter is "Secure", it keeps only
 * masked or Password variables. The rest are sorted by name with NaturalComparer and turned into
 * options by the converter the subclass passes in. Options whose display name is excluded are
 * removed. If nothing remains, a single warning option with an empty value is returned. Otherwise
 * an optional blank choice is put first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElementType = Continua.Common.Expressions.ElementType;
using Continua.API.PlugIns;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
namespace Continua.Stepping.Variables
{
    public abstract class VariableOptionsGetterBase : IPlugInPropertyValueOptionsGetter
    {
        private readonly VariableNamespace _variableNamespace;

        public abstract IEnumerable<PlugInPropertyValueOption> GetValueOptions(Type targetType, Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false);

        public VariableOptionsGetterBase(VariableNamespace variableNamespace)
        {
            _variableNamespace = variableNamespace;
        }

        /// <summary>
        /// The converter decides both the value and the display name, so the exclusion step below
        /// compares against whatever display text the subclass chose.
        /// </summary>
        protected IEnumerable<PlugInPropertyValueOption> GetValueOptions(Type targetType, Func<Variable, PlugInPropertyValueOption> toPlugInPropertyValueOption, Type pluginType = null, string tagFilter = null, string blankSelectionText = null, string excludeDisplayNames = null, bool isRequired = false)
        {
            var variables = _variableNamespace.GetAllVariables();
            var natComparer = new NaturalComparer();
            // if tag filter is "Secure" we only want to select variables that mask their value or are of the Password Element Type, which masks it by default
            bool isSecureOnly = string.Equals(tagFilter?.Trim(), "Secure", StringComparison.OrdinalIgnoreCase);
            // Filter out elements of Expression type as this is not a valid type for build actions
            var conformingElements = variables.AsEnumerable()
                .Where(v => v.ElementType != ElementType.Expression)
                .Where(v => !isSecureOnly || (v.ElementType == ElementType.Password || v.MaskValue));
            // The sort uses the variable name, not the display name, so subclasses with different
            // labels still list variables in the same order.
            var sortedOptions = conformingElements
                .OrderBy(v => v.Name, natComparer)
                .Select(toPlugInPropertyValueOption);
            if (!string.IsNullOrWhiteSpace(excludeDisplayNames))
            {
                // The names are split on commas, with '"' passed as the quote character, and empty
                // entries are dropped. Matching against display names ignores case.
                var excludeDisplayNamesArray = excludeDisplayNames.SplitWithDelimiters(new[] {','}, '"', options: StringSplitOptions.RemoveEmptyEntries).ToArray();
                if (excludeDisplayNamesArray.Length != 0)
                    sortedOptions = sortedOptions.Where(value => !excludeDisplayNamesArray.Any(excludeValue => value.DisplayName.Equals(excludeValue, StringComparison.OrdinalIgnoreCase)));
            }
            // Materialising the list here fixes its contents, so the count check and the insert
            // below act on one snapshot.
            var options = sortedOptions.ToList();
            // Exclusions are applied before this check, so excluding every name also produces the
            // warning.
            if (options.Count < 1)
            {
                var warning = isSecureOnly ? "No secure variables exist for this configuration." : "No variables exist for this configuration.";
                if (isRequired)
                {
                    warning = warning + " You will need to create one before this action will validate.";
                }
                // For example, a required property with the "Secure" filter and no matching
                // variables gets "No secure variables exist for this configuration. You will need
                // to create one before this action will validate." The option's value is empty.
                return new[] { new PlugInPropertyValueOption(string.Empty, warning) };
            }
            else
            {
                if (blankSelectionText != null)
                {
                    // The blank choice is added only when real options exist, and it always goes
                    // first.
                    options.Insert(0, new PlugInPropertyValueOption(string.Empty, blankSelectionText));
                }
                return options;
            }
        }
    }
}
