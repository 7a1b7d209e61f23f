using System.Runtime.Serialization;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// DataMember orders fix the wire layout; renumbering breaks exchange with stored or remote
    /// data.
    /// </summary>
    [DataContract]
    public class ConditionalDefaultRule
    {
        public ConditionalDefaultRule()
        {
        }

        /// <summary>
        /// Copies the values field by field; the arrays are stored by reference, not cloned.
        /// </summary>
        public ConditionalDefaultRule(string conditionFieldName, PlugInRuleOperator conditionOperator, string[] conditionValues, string[] defaultValues, bool useTag)
        {
            ConditionFieldName = conditionFieldName;
            ConditionOperator = conditionOperator;
            ConditionValues = conditionValues;
            DefaultValues = defaultValues;
            UseTag = useTag;
        }

        [DataMember(Order = 1)]
        public string ConditionFieldName { get; set; }
        [DataMember(Order = 2)]
        public PlugInRuleOperator ConditionOperator { get; set; }
        [DataMember(Order = 3)]
        public string[] ConditionValues { get; set; }
        [DataMember(Order = 4)]
        public string[] DefaultValues { get; set; }
        /// <summary>
        /// Read-only to callers; the parameterless constructor used by deserialization leaves it false
        /// until the serializer writes it through the private setter.
        /// </summary>
        [DataMember(Order = 5)]
        public bool UseTag { get; private set; }
    }
}
