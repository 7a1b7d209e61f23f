/*
 * Data contract form of a visibility rule: a name, an operator, a comparison value and a tag flag,
 * serialized in the fixed member order 1 to 4.
 */
using System.Runtime.Serialization;
namespace Continua.Shared.Extensibility.PlugIn
{
    [DataContract]
    public class VisibilityRule
    {
        /// <summary>
        /// Lets the serializer create an instance before it sets the members.
        /// </summary>
        public VisibilityRule()
        {
        }

        public VisibilityRule(string name, PlugInRuleOperator @operator, string value, bool useTag)
        {
            Name = name;
            Operator = @operator;
            Value = value;
            UseTag = useTag;
        }

        [DataMember(Order = 1)]
        public string Name { get; set; }

        [DataMember(Order = 2)]
        public PlugInRuleOperator Operator { get; set; }

        [DataMember(Order = 3)]
        public string Value { get; set; }

        [DataMember(Order = 4)]
        public bool UseTag { get; set; }
    }
}
