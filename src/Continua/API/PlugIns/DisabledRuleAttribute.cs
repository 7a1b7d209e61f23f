/*
 * Repeatable property attribute that declares when a field is disabled and also evaluates that
 * condition: IsValid compares a dependent field's value against Value with the chosen operator and
 * returns true when the condition holds.
 */
using System;
using System.Text.RegularExpressions;

namespace Continua.API.PlugIns
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class DisabledRuleAttribute : Attribute
    {
        public DisabledRuleAttribute(string name, PlugInRuleOperator @operator, string value)
        {
            Name = name;
            Operator = @operator;
            Value = value;
        }

        public string Name { get; set; }
        public PlugInRuleOperator Operator { get; set; }
        public string Value { get; set; }
        public string SetDisabledValue { get; set; }
        public bool UseTag { get; set; }

        /// <summary>
        /// Every comparison is case-sensitive, and an operator with no case here returns false. A
        /// null dependentValue works only for EqualTo and NotEqualTo; the other cases call methods
        /// on it or pass it to Contains or Regex, which throw.
        /// </summary>
        public bool IsValid(string dependentValue)
        {
            var valid = false;

            switch (Operator)
            {
                case PlugInRuleOperator.EqualTo:
                    if (dependentValue == Value)
                    {
                        valid = true;
                    }

                    break;
                // In is a substring test on Value taken as one string: with Value "Debug,Release",
                // the input "Debug" gives true, and so does "bug".
                case PlugInRuleOperator.In:
                    if (Value.Contains(dependentValue))
                    {
                        valid = true;
                    }

                    break;
                // NotIn negates the same substring test, so "Release" against "Debug,Release"
                // gives false.
                case PlugInRuleOperator.NotIn:
                    if (!Value.Contains(dependentValue))
                    {
                        valid = true;
                    }

                    break;
                case PlugInRuleOperator.NotEqualTo:
                    if (dependentValue != Value)
                    {
                        valid = true;
                    }

                    break;
                case PlugInRuleOperator.Contains:
                    if (dependentValue.Contains(Value))
                    {
                        valid = true;
                    }

                    break;
                case PlugInRuleOperator.DoesNotContain:
                    if (!dependentValue.Contains(Value))
                    {
                        valid = true;
                    }

                    break;
                case PlugInRuleOperator.StartsWith:
                    if (dependentValue.StartsWith(Value))
                    {
                        valid = true;
                    }

                    break;
                case PlugInRuleOperator.EndsWith:
                    if (dependentValue.EndsWith(Value))
                    {
                        valid = true;
                    }

                    break;
                case PlugInRuleOperator.DoesNotStartWith:
                    if (!dependentValue.StartsWith(Value))
                    {
                        valid = true;
                    }

                    break;
                case PlugInRuleOperator.DoesNotEndWith:
                    if (!dependentValue.EndsWith(Value))
                    {
                        valid = true;
                    }

                    break;
                // Value is the pattern. An invalid pattern makes Regex.IsMatch throw
                // ArgumentException, and a match anywhere in the input counts.
                case PlugInRuleOperator.MatchesRegEx:
                    if (Regex.IsMatch(dependentValue, Value))
                    {
                        valid = true;
                    }

                    break;
                case PlugInRuleOperator.DoesNotMatchRegEx:
                    if (!Regex.IsMatch(dependentValue, Value))
                    {
                        valid = true;
                    }

                    break;
                // Splits Value on commas and trims each piece, giving true if any piece occurs in
                // dependentValue; with Value "alpha, beta" and input "xbetay", the trimmed piece
                // "beta" matches.
                case PlugInRuleOperator.ContainsOneOf:
                    var values = Value.Split(',');
                    foreach (var v in values)
                    {
                        if (dependentValue.Contains(v.Trim()))
                        {
                            valid = true;
                        }
                    }
                    break;
            }

            return valid;
        }
    }
}
