using System.Runtime.Serialization;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// This class represents a conditional value rule, with
    /// the intent of sending it to the UI and/or persisting it in a 
    /// PlugInInstanceProperty collection.
    /// </summary>
    [DataContract]
    public class ConditionalValueRule
    {
        /// <summary>
        /// The parameterless constructor lets the data contract serializer build an empty rule
        /// before filling in its members.
        /// </summary>
        public ConditionalValueRule()
        {
        }

        /// <summary>
        /// This takes the same values as ConditionalValueRuleAttribute plus ResultJSFunction and
        /// UseTag, so a rule read from the attribute can be copied across in full.
        /// </summary>
        public ConditionalValueRule(string conditionFieldName, PlugInRuleOperator conditionOperator, string conditionValue, string fieldIfTrue, string fieldIfFalse, string resultJSFunction, bool useTag)
        {
            // The members are copied as given and nothing is checked, so null field names pass
            // through to the UI unchanged.
            ConditionFieldName = conditionFieldName;
            ConditionOperator = conditionOperator;
            ConditionValue = conditionValue;
            FieldIfTrue = fieldIfTrue;
            FieldIfFalse = fieldIfFalse;
            // Null means no function is set, and FieldIfTrue and FieldIfFalse decide the value
            // instead.
            ResultJSFunction = resultJSFunction;
            // When false, the rule compares an option's Id or value rather than its Tag.
            UseTag = useTag;
        }

        /// <summary>
        /// The name of the field the rule is conditioned on. For example, if there is
        /// a rule on field X that sets property Y when X is true and Z when X is false,
        /// then this would be X.
        /// </summary>
        [DataMember(Order = 1)]
        public string ConditionFieldName { get; set; }

        /// <summary>
        /// The type of operator to use on the condition.
        /// </summary>
        [DataMember(Order = 2)]
        public PlugInRuleOperator ConditionOperator { get; set; }

        /// <summary>
        /// The value to compare against the value in the ConditionFieldName,
        /// in order to verify truthiness. Note that this does not support any type
        /// conversion, so any numbers should be specified as a string.
        /// </summary>
        [DataMember(Order = 3)]
        public string ConditionValue { get; set; }
        
        /// <summary>
        /// The name of field whose value should be the value of the target property if the condition is true.
        /// </summary>
        [DataMember(Order = 4)]
        public string FieldIfTrue { get; set; }
        
        /// <summary>
        /// The name of a field whose value should be the value of the target property if the condition is false.
        /// </summary>
        [DataMember(Order = 5)]
        public string FieldIfFalse { get; set; }

        /// <summary>
        /// If present, the value of the target property will be set to the result of this JS function.
        /// </summary>
        [DataMember(Order = 6)]
        public string ResultJSFunction { get; set; }

        /// <summary>
        /// Whether or not to use the tag field in the value options.
        /// If this is false, the outcome of the rule will be based on the value or ID field.
        /// </summary>
        [DataMember(Order = 7)]
        public bool UseTag { get; set; }
    }
}
