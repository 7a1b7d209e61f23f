/*
 * Data contract for a disable rule: a field name, an operator and a value to compare, a tag flag
 * and SetDisabledValue, stored in a fixed serialization order.
 */
using System.Runtime.Serialization;

namespace Continua.API.PlugIns
{
    [DataContract]
    public class DisabledRule
    {
        public DisabledRule()
        {
        }

        public DisabledRule(string name, PlugInRuleOperator @operator, string value, bool useTag, string setDisabledValue)
        {
            Name = name;
            Operator = @operator;
            Value = value;
            UseTag = useTag;
            SetDisabledValue = setDisabledValue;
        }

        [DataMember(Order = 1)]
        public string Name { get; set; }
        [DataMember(Order = 2)]
        public PlugInRuleOperator Operator { get; set; }
        [DataMember(Order = 3)]
        public string Value { get; set; }
        [DataMember(Order = 4)]
        public bool UseTag { get; set; }
        [DataMember(Order = 5)]
        public string SetDisabledValue { get; set; }
    }
}
