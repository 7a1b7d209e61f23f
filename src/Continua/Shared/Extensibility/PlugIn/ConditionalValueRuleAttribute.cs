using System;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Used by a PlugInProperty to specify a conditional value rule. The
    /// idea being that if some condition is met, then one value will be
    /// used. Otherwise, another.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class ConditionalValueRuleAttribute : Attribute
    {
        /// <summary>
        /// ResultJSFunction and UseTag are left out of this constructor and can only be set as
        /// named arguments on the attribute.
        /// </summary>
        public ConditionalValueRuleAttribute(string conditionFieldName, PlugInRuleOperator conditionOperator, string conditionValue, string fieldIfTrue, string fieldIfFalse)
        {
            // The field names are stored as given; nothing here checks that they name real
            // properties on the plug-in.
            ConditionFieldName = conditionFieldName;
            ConditionOperator = conditionOperator;
            // The comparison value is always a string, so numbers and enum members must be written
            // as their text form.
            ConditionValue = conditionValue;
            FieldIfTrue = fieldIfTrue;
            FieldIfFalse = fieldIfFalse;
        }

        /// <summary>
        /// The name of the field the rule is conditioned on. For example, if there is
        /// a rule on field X that sets property Y when X is true and Z when X is false,
        /// then this would be X.
        /// </summary>
        public string ConditionFieldName { get; set; }

        /// <summary>
        /// The type of operator to use on the condition.
        /// </summary>
        public PlugInRuleOperator ConditionOperator { get; set; }

        /// <summary>
        /// The value to compare against the value in the ConditionFieldName,
        /// in order to verify truthiness. Note that this does not support any type
        /// conversion, so any numbers should be specified as a string.
        /// </summary>
        public string ConditionValue { get; set; }

        /// <summary>
        /// The name of field whose value should be the value of the target property if the condition is true.
        /// </summary>
        public string FieldIfTrue { get; set; }

        /// <summary>
        /// The name of a field whose value should be the value of the target property if the condition is false.
        /// </summary>
        public string FieldIfFalse { get; set; }

        /// <summary>
        /// If present, the value of the target property will be set to the result of this JS function.
        /// </summary>
        public string ResultJSFunction { get; set; }

        /// <summary>
        /// Whether or not to use the tag field in the value options.
        /// If this is false, the outcome of the rule will be based on the value or ID field.
        /// </summary>
        public bool UseTag { get; set; }
    }
}
