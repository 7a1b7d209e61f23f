/*
 * Attaches to a property, possibly several times, a rule naming another property, an operator and
 * a value. PluginValidation reads these, skipping validation of the property when any rule fails
 * or when UseTag is set. IsValid applies the same operator logic as VisibilityRule, so the two
 * must change together to keep matching results.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Continua.API.PlugIns
{
    [AttributeUsage( AttributeTargets.Property, AllowMultiple = true )]
    public sealed class VisibilityRuleAttribute : Attribute
    {
        /// <summary>
        /// UseTag is not a constructor argument; it is set as a named attribute argument and
        /// otherwise stays false.
        /// </summary>
        public VisibilityRuleAttribute( string name, PlugInRuleOperator @operator, string value )
        {
            this.Name = name;
            this.Operator = @operator;
            this.Value = value;
        }

        public string Name { get; set; }
        public PlugInRuleOperator Operator { get; set; }
        public string Value { get; set; }
        public bool UseTag { get; set; }

        /// <summary>
        /// PluginValidation calls this with the other property's value as produced by
        /// GetPluginInPropertyValue, so arrays arrive newline-joined and bools as "True" or
        /// "False".
        /// </summary>
        public bool IsValid(string dependentValue)
        {
            bool ret = false;
            switch ( this.Operator )
            {
			case PlugInRuleOperator.EqualTo:
                // Ordinal, case-sensitive equality; a null dependent value equals a null Value.
                if ( dependentValue == this.Value )
                {
                    ret = true;
                }
				break;
			case PlugInRuleOperator.NotEqualTo:
                if ( dependentValue != this.Value )
                {
                    ret = true;
                }
				break;
			default:
                // Null or empty on either side makes every remaining operator false, negated ones
                // included.
                if ( !string.IsNullOrEmpty( this.Value ) && !string.IsNullOrEmpty( dependentValue ) )
                {
                    switch ( this.Operator )
                    {
                    // In tests whether the dependent value occurs inside Value, so a partial
                    // string such as "bug" is in "Debug,Release".
                    case PlugInRuleOperator.In:
                        if ( this.Value.Contains( dependentValue ) )
                        {
                            ret = true;
                        }
                        break;
                    case PlugInRuleOperator.NotIn:
                        if ( !this.Value.Contains( dependentValue ) )
                        {
                            ret = true;
                        }
                        break;
                    // Contains tests the opposite direction: Value must occur inside the dependent
                    // value.
                    case PlugInRuleOperator.Contains:
                        if ( dependentValue.Contains( this.Value ) )
                        {
                            ret = true;
                        }
                        break;
                    case PlugInRuleOperator.DoesNotContain:
                        if ( !dependentValue.Contains( this.Value ) )
                        {
                            ret = true;
                        }
                        break;
                    // These prefix and suffix tests use current-culture comparison.
                    case PlugInRuleOperator.StartsWith:
                        if ( dependentValue.StartsWith( this.Value ) )
                        {
                            ret = true;
                        }
                        break;
                    case PlugInRuleOperator.EndsWith:
                        if ( dependentValue.EndsWith( this.Value ) )
                        {
                            ret = true;
                        }
                        break;
                    case PlugInRuleOperator.DoesNotStartWith:
                        if ( !dependentValue.StartsWith( this.Value ) )
                        {
                            ret = true;
                        }
                        break;
                    case PlugInRuleOperator.DoesNotEndWith:
                        if ( !dependentValue.EndsWith( this.Value ) )
                        {
                            ret = true;
                        }
                        break;
                    // Value is an unanchored pattern; a malformed pattern throws from
                    // Regex.IsMatch instead of returning false.
                    case PlugInRuleOperator.MatchesRegEx:
                        if ( Regex.IsMatch( dependentValue, this.Value ) )
                        {
                            ret = true;
                        }
                        break;
                    case PlugInRuleOperator.DoesNotMatchRegEx:
                        if ( !Regex.IsMatch( dependentValue, this.Value ) )
                        {
                            ret = true;
                        }
                        break;
                    // Comma-separated pieces are trimmed and matched as substrings; any one match
                    // is enough. "a, b" against "cab" is true, and an empty piece matches
                    // everything.
                    case PlugInRuleOperator.ContainsOneOf:
                        var splitValue = this.Value.Split( ',' );
                        foreach (string s in splitValue)
                        {
                            if (dependentValue.Contains(s.Trim()))
                            {
                                ret = true;
                            }
                        }
                        break;
					}
				}

				break;
			}

			return ret;
        }
    }
}
