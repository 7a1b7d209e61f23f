/*
 * Serializable data contract for one conditional value rule: a tested field, operator and value,
 * the fields and values for the true and false outcomes, a ResultJSFunction string and a tag flag.
 * Both constructors only assign properties, and no member evaluates the rule.
 */
using System.Runtime.Serialization;

namespace Continua.API.PlugIns
{
    [DataContract]
    public class ConditionalValueRule
    {
        public ConditionalValueRule()
        {
        }

        /// <summary>
        /// Sets every data member, so an instance built here carries all nine values that
        /// serialization writes under Order 1 to 9.
        /// </summary>
        public ConditionalValueRule(string conditionFieldName, PlugInRuleOperator conditionOperator,
            string conditionValue, string fieldIfTrue, string fieldIfFalse, string valueIfTrue,
            string valueIfFalse, string resultJSFunction, bool useTag)
        {
            ConditionFieldName = conditionFieldName;
            ConditionOperator = conditionOperator;
            ConditionValue = conditionValue;
            FieldIfTrue = fieldIfTrue;
            FieldIfFalse = fieldIfFalse;
            ValueIfTrue = valueIfTrue;
            ValueIfFalse = valueIfFalse;
            ResultJSFunction = resultJSFunction;
            UseTag = useTag;
        }

        /// <summary>
        /// The Order numbers fix the member sequence in the serialized form, so renumbering them
        /// changes the contract.
        /// </summary>
        [DataMember(Order = 1)]
        public string ConditionFieldName { get; set; }
        [DataMember(Order = 2)]
        public PlugInRuleOperator ConditionOperator { get; set; }
        [DataMember(Order = 3)]
        public string ConditionValue { get; set; }
        [DataMember(Order = 4)]
        public string FieldIfTrue { get; set; }
        [DataMember(Order = 5)]
        public string FieldIfFalse { get; set; }
        [DataMember(Order = 6)]
        public string ValueIfTrue { get; set; }
        [DataMember(Order = 7)]
        public string ValueIfFalse { get; set; }
        [DataMember(Order = 8)]
        public string ResultJSFunction { get; set; }
        [DataMember(Order = 9)]
        public bool UseTag { get; set; }
    }
}
