/*
 * Property attribute that checks a dependent value against a rule; AllowMultiple lets one property
 * carry several rules, each checked on its own through IsValid.
 */
using System;
using System.Linq;

namespace Continua.Shared.Extensibility.PlugIn
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public class VisibilityRuleAttribute : Attribute
    {
        public VisibilityRuleAttribute(string name, PlugInRuleOperator @operator, string value)
        {
            Name = name;
            Operator = @operator;
            Value = value;
        }

        public string Name { get; set; }
        public PlugInRuleOperator Operator { get; set; }
        public string Value { get; set; }
        /// <summary>
        /// The constructor does not set this; it can be given as a named attribute argument.
        /// </summary>
        public bool UseTag { get; set; }

        public bool IsValid(string dependentValue)
        {
            bool isValid = false;
            // An operator without a case here leaves the result false.
            switch (Operator)
            {
                case PlugInRuleOperator.EqualTo:
                    if (dependentValue == Value)
                    {
                        isValid = true;
                    }
                    break;
                case PlugInRuleOperator.In:
                    // This is a substring test on Value, so with Value "Debug,Release" the
                    // dependent value "Release" passes.
                    if (Value.Contains(dependentValue))
                    {
                        isValid = true;
                    }
                    break;
                case PlugInRuleOperator.NotEqualTo:
                    if (dependentValue != Value)
                    {
                        isValid = true;
                    }
                    break;
            }

            return isValid;
        }
    }
}
