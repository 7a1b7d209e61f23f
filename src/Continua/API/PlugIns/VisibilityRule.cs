/*
 * Holds a rule that names another value, an operator and a comparison value, and decides with
 * IsValid whether a given value satisfies it. The DataMember orders fix member order for
 * DataContract serialization. EqualTo and NotEqualTo compare directly, so null takes part. Every
 * other operator returns false when Value or the dependent value is null or empty, the negated
 * operators included.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;

namespace Continua.API.PlugIns
{
    [DataContract]
    public class VisibilityRule
    {
        public VisibilityRule() {}

        public VisibilityRule(string name, PlugInRuleOperator @operator, string value, bool useTag)
        {
            this.Name = name;
            this.Operator = @operator;
            this.Value = value;
            this.UseTag = useTag;
        }

        [DataMember(Order = 1)]
        public string Name { get; set; }
        [DataMember(Order = 2)]
        public PlugInRuleOperator Operator { get; set; }
        [DataMember(Order = 3)]
        public string Value { get; set; }
        [DataMember(Order = 4)]
        public bool UseTag { get; set; }

        /// <summary>
        /// Returns whether dependentValue satisfies Operator against Value; an operator with no
        /// case here yields false.
        /// </summary>
        public bool IsValid(string dependentValue)
        {
            bool ret = false;
            switch ( this.Operator )
            {
			case PlugInRuleOperator.EqualTo:
                // String == is an ordinal, case-sensitive comparison, and two nulls count as
                // equal.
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
                // Because of this guard, NotIn with an empty dependent value returns false, not
                // true.
                if ( !string.IsNullOrEmpty( this.Value ) && !string.IsNullOrEmpty( dependentValue ) )
                {
                    switch ( this.Operator )
                    {
                    // A substring test on Value: with Value "Debug,Release", "Release" is in, but
                    // so is "bug".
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
                    // The reverse of In: true when Value occurs inside the dependent value, e.g.
                    // "x64" in "win-x64".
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
                    // StartsWith and EndsWith with a string argument use current-culture
                    // comparison, not ordinal.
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
                    // Value is the pattern and matching is unanchored unless the pattern adds ^ or
                    // $; an invalid pattern throws from Regex.IsMatch.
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
                    // Splits Value on commas and trims each piece. With "win, linux", "linux-x64"
                    // is true. An empty piece, such as one after a trailing comma, is contained in
                    // every string and so makes any value true.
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
