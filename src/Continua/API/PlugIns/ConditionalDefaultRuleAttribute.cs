/*
 * Property attribute, at most one per property, carrying one conditional default rule: the field
 * to test, an operator, the values to test against and the default values to apply.
 */
using System;

namespace Continua.API.PlugIns
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public sealed class ConditionalDefaultRuleAttribute : Attribute
    {
        public string ConditionFieldName { get; set; }

        public PlugInRuleOperator ConditionOperator { get; set; }

        public string[] ConditionValues { get; set; }

        public string[] DefaultValues { get; set; }

        public bool UseTag { get; }

        /// <summary>
        /// Defaults after the condition values arrive as params, so several can be listed inline
        /// and all of them land in DefaultValues.
        /// </summary>
        public ConditionalDefaultRuleAttribute(string conditionFieldName, PlugInRuleOperator conditionOperator,
            string[] conditionValues, params string[] defaultValues)
        {
            ConditionFieldName = conditionFieldName;
            ConditionOperator = conditionOperator;
            ConditionValues = conditionValues;
            DefaultValues = defaultValues;
        }
    }
}
