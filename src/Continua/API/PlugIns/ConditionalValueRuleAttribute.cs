/*
 * Property attribute, repeatable on one property, that declares a conditional value rule with the
 * same members as ConditionalValueRule; the constructor takes only the condition, and the rest are
 * set as named arguments.
 */
using System;

namespace Continua.API.PlugIns
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ConditionalValueRuleAttribute : Attribute
    {
        public ConditionalValueRuleAttribute(string conditionFieldName, PlugInRuleOperator conditionOperator,
            string conditionValue)
        {
            ConditionFieldName = conditionFieldName;
            ConditionOperator = conditionOperator;
            ConditionValue = conditionValue;
        }

        public string ConditionFieldName { get; set; }
        public PlugInRuleOperator ConditionOperator { get; set; }
        public string ConditionValue { get; set; }
        /// <summary>
        /// The outcome fields and values stay null unless they are given as named attribute
        /// arguments.
        /// </summary>
        public string FieldIfTrue { get; set; }
        public string FieldIfFalse { get; set; }
        public string ValueIfTrue { get; set; }
        public string ValueIfFalse { get; set; }
        public string ResultJSFunction { get; set; }
        public bool UseTag { get; set; }
    }
}
