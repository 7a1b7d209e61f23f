/*
 * Checks a plug-in object's public properties against the metadata on their
 * PlugInPropertyAttribute, throwing ValidationException at the first failure and returning true
 * otherwise. Validate reads each property by reflection and turns its value into a string with
 * GetPluginInPropertyValue. It deals with protected, password and JSON name-value-pair values
 * itself, then passes each value to ValidateValue. ValidateValue first drops values made inactive
 * by dependency, visibility or disabled rules. It then runs the required, length, expression,
 * built-in pattern, regex-compile and custom-regex checks in that order. GetErrorMessage supplies
 * the text for the built-in patterns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// Only static members: TPlugIn fixes the argument type, but properties are read from the
    /// runtime type, so a derived plug-in's extra properties are checked too.
    /// </summary>
    public static class PluginValidation<TPlugIn> where TPlugIn : class, IPlugIn
    {
        /// <summary>
        /// Returns true or throws ValidationException; no path in this method returns false.
        /// expressionValidationFunction is called only for expandable values that parse as
        /// expressions.
        /// </summary>
        public static bool Validate(TPlugIn plugin, Func<string, (bool IsValid, string ErrorMessage)> expressionValidationFunction = null)
        {
            var plugInProperties = GetPlugInProperties(plugin);
            foreach ( var prop in plugInProperties )
            {
                // Passing true also returns attributes inherited from base declarations of the
                // property, which the rule loops in ValidateValue then see as well.
                var propertyCustomAttributes = prop.GetCustomAttributes( true );
                var propValue = GetPluginInPropertyValue( prop, plugin );

                Shared.Logging.Log.Write.Debug("Plugin Validation", "Validating plug in property: {0} ", prop.Name);

                // A property with no PlugInPropertyAttribute is skipped entirely, even if it
                // carries visibility or disabled rules; with several matches the first is used.
                var plugInProp = propertyCustomAttributes.FirstOrDefault( a => a is PlugInPropertyAttribute ) as PlugInPropertyAttribute;
                if ( plugInProp == null )
                {
                    Shared.Logging.Log.Write.Debug("Plugin Validation", "Plug in property attribute not found for property '{0}'. Not validating further", prop.Name);
                    continue;
                }
                // Protected or password properties that are null skip every later check, including
                // the required check, so a null required password passes.
                if ( !string.IsNullOrEmpty( plugInProp.Protected ) || plugInProp.Type == PlugInPropertyType.Password )
                {
                    if ( propValue == null )
                    {
                        Shared.Logging.Log.Write.Debug("Plugin Validation", "PlugIn property is null for protected property '{0}'. Not validating further", prop.Name);
                        continue;
                    }
                    // Exact ordinal match against this literal marker; the message tells the user
                    // the value was not carried over by a copy.
                    if ( propValue == "_ʘʘ_(Not Copied)_ʘʘ_" )
                    {
                        throw new ValidationException( $"{plugInProp.Name} was omitted from the action when it was copied. Ensure that it is correct before saving" );
                    }
                }
                if ((plugInProp.Type == PlugInPropertyType.NameValuePairList || plugInProp.Type == PlugInPropertyType.NameValuePairSelection))
                {
                    // Only values that start with "[" and end with "]" are parsed as pair lists;
                    // anything else, including an unparseable bracketed string, is validated once
                    // as a raw string below.
                    var pairList = propValue != null && propValue.StartsWith("[") && propValue.EndsWith("]");
                    if (pairList)
                    {
                        List<KeyValuePair<string, string>> actualPropValue = null;
                        try
                        {
                            actualPropValue = Shared.Utils.ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(propValue);
                        }
                        catch
                        {
                            // A parse failure demotes the value to raw-string validation instead
                            // of failing the property.
                            pairList = false;
                        }

                        if (pairList && actualPropValue != null)
                        {
                            // Each key contributes one value, so pairs that repeat a key are
                            // validated once; with keys "a" and "b", ValidateValue runs twice,
                            // each time with the full attribute.
                            foreach (var pairVal in actualPropValue.DistinctBy(x => x.Key).Select(x => x.Value))
                            {
                                ValidateValue(plugin, plugInProperties, propertyCustomAttributes, pairVal, plugInProp, expressionValidationFunction);
                            }
                            // Skips validating the whole JSON string; a list that parses to no
                            // pairs validates nothing, so the required check never fires for it.
                            continue;
                        }
                    }
                }

                ValidateValue(plugin, plugInProperties, propertyCustomAttributes, propValue, plugInProp, expressionValidationFunction);
            }
            return true;
        }

        /// <summary>
        /// Applies every rule to one string value. It returns silently when the value is inactive
        /// and throws on the first failed check. The properties array is used to look up other
        /// properties by name, case-insensitively.
        /// </summary>
        private static void ValidateValue(TPlugIn plugin, PropertyInfo[] properties, object[] propertyCustomAttributes, string propValue, PlugInPropertyAttribute plugInProp, Func<string, (bool IsValid, string ErrorMessage)> expressionValidationFunction)
        {
            // The dependency gate applies only when both the field name and the value are set on
            // the attribute.
            if ( plugInProp.DependencyFieldName != null && plugInProp.DependencyValue != null )
            {
                Shared.Logging.Log.Write.Debug("Plugin Validation", "Checking dependency field '{0}' has value '{1}' for plug in property '{2}'", plugInProp.DependencyFieldName, plugInProp.DependencyValue, plugInProp.Name);
                // Check this property has a dependency field (i.e. is defined in attribute Plugin_Property)
                // Check that the dependency field has the required dependency value.
                var dependencyPropertyValue = GetPluginInPropertyValue( properties.FirstOrDefault( x => x.Name.Equals( plugInProp.DependencyFieldName, StringComparison.OrdinalIgnoreCase ) ), plugin );
                // Compares case-insensitively with DependencyValue.ToString(). With
                // DependencyValue "Yes", a field holding "yes" lets validation continue, while
                // "No", a null value or a missing field returns with no checks.
                if ( dependencyPropertyValue == null || !dependencyPropertyValue.Equals( plugInProp.DependencyValue.ToString(), StringComparison.OrdinalIgnoreCase ) )
                {
                    Shared.Logging.Log.Write.Debug("Plugin Validation", "Dependency field '{0}' for plug in property '{1}' does not have value '{2}'. Not validating further", plugInProp.DependencyFieldName, plugInProp.Name, plugInProp.DependencyValue);
                    return;
                }

                Shared.Logging.Log.Write.Debug("Plugin Validation", "Dependency field '{0}' with value '{1}' matches required value '{2}' for plug in property '{3}'", plugInProp.DependencyFieldName, dependencyPropertyValue, plugInProp.DependencyValue, plugInProp.Name);
            }

            // Check visiblity rules
            bool validVisibilityRule = true;
            // All visibility rules must pass: the first failing rule, or any tag-based rule, marks
            // the value hidden and stops the loop.
            foreach ( var attr in propertyCustomAttributes )
            {
                VisibilityRuleAttribute visRule = attr as VisibilityRuleAttribute;
                if (visRule != null)
                { 
                    if (visRule.UseTag)
                    {
                        Shared.Logging.Log.Write.Debug("Plugin Validation", "Visibility rule '{0}' for plug in property '{1}' is based on selection tag. We don't current support server-side validation of controls with tag-based visibility. Assuming not visible and not validating further", visRule.Name, plugInProp.Name);
                        validVisibilityRule = false;
                        break;
                    }

                    Shared.Logging.Log.Write.Debug("Plugin Validation", "Checking visibility rule '{0}' for plug in property '{1}'", visRule.Name, plugInProp.Name);
                    var ruleProp = properties.FirstOrDefault( x => x.Name.Equals( visRule.Name, StringComparison.OrdinalIgnoreCase ) );
                    // A rule naming a property that does not exist is treated as passing, so it
                    // never hides the value.
                    if ( ruleProp != null )
                    {
                        var ruleVal = GetPluginInPropertyValue( ruleProp, plugin );
                        if ( !visRule.IsValid( ruleVal ) )
                        {
                            Shared.Logging.Log.Write.Debug("Plugin Validation", "Visibility rule '{0}' for plug in property '{1}' is not valid. Not validating further", visRule.Name, plugInProp.Name);
                            validVisibilityRule = false;
                            break;
                        }
                    }
                    Shared.Logging.Log.Write.Debug("Plugin Validation", "Visibility rule '{0}' for plug in property '{1}' is valid.", visRule.Name, plugInProp.Name);
                }
            }
            if ( !validVisibilityRule )
            {
                return;
            }

            // Check disabled rules
            bool disabled = false;
            // Any single disabled rule that evaluates true disables the value; a tag-based rule
            // counts as disabled, and a rule naming a missing property never disables it.
            foreach ( var attr in propertyCustomAttributes )
            {
                DisabledRuleAttribute disabledRule = attr as DisabledRuleAttribute;
                if (disabledRule != null)
                {
                    if (disabledRule.UseTag)
                    {
                        Shared.Logging.Log.Write.Debug("Plugin Validation", "Disabled rule '{0}' for plug in property '{1}' is based on selection tag. We don't current support server-side validation of controls with tag-based disability. Assuming disabled and not validating further", disabledRule.Name, disabledRule.Name);
                        disabled = true;
                        break;
                    }

                    Shared.Logging.Log.Write.Debug("Plugin Validation", "Checking disabled rule '{0}' for plug in property '{1}'", disabledRule.Name, plugInProp.Name);
                    var ruleProp = properties.FirstOrDefault( x => x.Name.Equals( disabledRule.Name, StringComparison.OrdinalIgnoreCase ) );
                    var ruleVal = GetPluginInPropertyValue( ruleProp, plugin );
                    if ( ruleProp != null && disabledRule.IsValid( ruleVal ) )
                    {
                        Shared.Logging.Log.Write.Debug("Plugin Validation", "Disabled rule '{0}' for plug in property '{1}' is valid. Not validating further", disabledRule.Name, plugInProp.Name);
                        disabled = true;
                        break;
                    }
                    Shared.Logging.Log.Write.Debug("Plugin Validation", "Disabled rule '{0}' for plug in property '{1}' is not valid.", disabledRule.Name, plugInProp.Name);
                }
            }
            if ( disabled )
            {
                return;
            }

            // propName is only the subject of error messages; for pair lists it names a single
            // pair field, falling back to "One of the <Name>".
            var propName = plugInProp.Name;
            if ( plugInProp.Type == PlugInPropertyType.NameValuePairList || plugInProp.Type == PlugInPropertyType.NameValuePairSelection )
            {
                propName = plugInProp.NameForSingleValueOptionTextBox;
                if ( string.IsNullOrWhiteSpace( propName ) )
                {
                    propName = $"One of the {plugInProp.Name}";
                }
            }

            Shared.Logging.Log.Write.Debug("Plugin Validation", "Checking plug in property '{0}' with value '{1}' is required.", plugInProp.Name, propValue);
            // Null and "" fail here, but whitespace passes. When a dependency field is set, the
            // message also states the condition that made the value required.
            if ( plugInProp.IsRequired && string.IsNullOrEmpty(propValue) )
            {
                if ( string.IsNullOrEmpty( plugInProp.DependencyFieldName ) )
                {
                    throw new ValidationException( $"{propName} is empty but {plugInProp.Name} is required." );
                }

                throw new ValidationException( $"{propName} is empty but {plugInProp.Name} is required when {plugInProp.DependencyFieldName} contains '{plugInProp.DependencyValue}'." );
            }

            Shared.Logging.Log.Write.Debug("Plugin Validation", "Plug in property '{0}' passed 'is required' check", plugInProp.Name);

            // Normalising null to empty lets the Length and regex calls below run without null
            // checks.
            if ( propValue == null ) propValue = string.Empty;

            // Validate Length
            if ( plugInProp.MaxLength > 0 && propValue.Length > plugInProp.MaxLength )
            {
                // MaxLength of 0 or less means no limit; with MaxLength 5, "abcdef" (6 characters)
                // throws.
                throw new ValidationException( $"{propName} has more than the maximum character length of {plugInProp.MaxLength}." );
            }

            string errorMessage;
            // For an expandable value that is an expression, the only checks are the parse error
            // from IsExpression and the optional external function. It then returns, so the format
            // checks below never see expression text.
            if ( plugInProp.Expandable && propValue.IsExpression( out errorMessage ) )
            {
                if ( !string.IsNullOrEmpty( errorMessage ) )
                {
                    throw new ValidationException( $"{propName} {errorMessage}" );
                }
                if ( expressionValidationFunction != null )
                {
                    var (isValid, validationMessage) = expressionValidationFunction( propValue );
                    if ( !isValid )
                    {
                        throw new ValidationException( $"{propName} is invalid. {validationMessage}" );
                    }
                }

                Shared.Logging.Log.Write.Debug("Plugin Validation", "Plug in property '{0}' contains expression. Not validating further", plugInProp.Name);
                return;
            }

            // Validation
            ValidateProperty( propValue, plugInProp, PluginValidationType.PositiveIntegerOr0, @"^\d+$" );
            // Each ValidateProperty call does nothing unless Validation equals its type, so at
            // most one pattern applies. These three also run on "", which fails all of them. "007"
            // passes PositiveInteger, while "000" fails it but passes PositiveIntegerOr0.
            ValidateProperty( propValue, plugInProp, PluginValidationType.PositiveInteger, @"^0*[1-9]\d*$" );
            // Accepts 1 to 31 with an optional leading zero: "05" and "31" pass, "0" and "32"
            // fail.
            ValidateProperty( propValue, plugInProp, PluginValidationType.DayOfMonth, @"^(0?[1-9]|[12]\d|3[01])$" );

            // Every check in this block is skipped for an empty value, so an optional empty
            // property passes them all.
            if ( !string.IsNullOrEmpty( propValue ) )
            {
                // The \w class also admits underscores, so "my-name_1" passes while "a b" fails on
                // the space.
                ValidateProperty( propValue, plugInProp, PluginValidationType.AlphaNumeric, @"^[\w\d\-]+$" );
                // The first character must be a word character, so "-build" fails and "build-1"
                // passes.
                ValidateProperty( propValue, plugInProp, PluginValidationType.Slug, @"^[\w][\w\-]*$" );
                ValidateProperty( propValue, plugInProp, PluginValidationType.Path, @"^[^<>?]*$" );
                // Requires at least one character other than <, > or ?, then a colon and digits:
                // "build01:8080" passes, "build01" fails.
                ValidateProperty(propValue, plugInProp, PluginValidationType.ServerAndPort, @"^[^<>?]+:[\d]+$");

                // The value is compiled as a pattern only to see whether construction throws; the
                // message varies with the exception type, and the specific catches come first.
                if (plugInProp.Validation == PluginValidationType.RegexPattern)
                {
                    try
                    {
                        new Regex(propValue);
                    }
                    catch(ArgumentNullException ane)
                    {
                        throw new ValidationException($"{propName} is an invalid regular expression. {ane.Message}");
                    }
                    catch(ArgumentException ae)
                    {
                        throw new ValidationException($"{propName} is an invalid regular expression. An error occurred while {ae.Message}");
                    }
                    catch (Exception e)
                    {
                        throw new ValidationException($"{propName} is an invalid regular expression. Details: {e.Message}");
                    }
                }

                // Passes if the custom pattern matches anywhere in the value, so an unanchored
                // pattern such as \d accepts "a1"; the custom message follows propName.
                if (!string.IsNullOrEmpty(plugInProp.CustomValidationRegex) && Regex.Matches(propValue, plugInProp.CustomValidationRegex).Count == 0)
                {
                    if (!string.IsNullOrEmpty(plugInProp.CustomValidationMessage))
                    {
                        throw new ValidationException($"{propName} {plugInProp.CustomValidationMessage}");
                    }

                    throw new ValidationException($"{propName} is not formatted correctly.");
                }
            }
        }

        /// <summary>
        /// Returns the field name followed by the type's sentence. Types with no case here, such as
        /// RegexPattern, get "&lt;field&gt; was not in the correct format."
        /// </summary>
        public static string GetErrorMessage( PluginValidationType valType, string fieldName )
        {
            string errorMsg = string.Empty;
            switch ( valType )
            {
            case PluginValidationType.AlphaNumeric:
                errorMsg = " can only contain alphanumeric characters without spaces.";
                break;
            case PluginValidationType.Slug:
                errorMsg = " must start with a letter, number or underscore and can only contain letters, numbers, underscores, hyphens.";
                break;
            case PluginValidationType.NameWithSpaces:
                errorMsg = " must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {{}}-_():.";
                break;
            case PluginValidationType.NameWithSpacesUrlSafe:
                errorMsg = " must start with a letter, number or underscore and can only contain alphanumeric characters with spaces and the following special characters: {{}}-_().";
                break;
            case PluginValidationType.Path:
                errorMsg = " cannot contain >, < or ?.";
                break;
            case PluginValidationType.ServerAndPort:
                errorMsg = " must be in the following format: [server name]:[port].";
                break;
            case PluginValidationType.PositiveInteger:
                errorMsg = " must be a positive integer.";
                break;
            case PluginValidationType.PositiveIntegerOr0:
                errorMsg = " must be an integer greater than or equal to 0.";
                break;
            case PluginValidationType.DayOfMonth:
                errorMsg = " must be an integer between 1 and 31.";
                break;
			}
            if ( !string.IsNullOrEmpty( errorMsg ) )
            {
                return $"{fieldName}{errorMsg}";
            }
            return $"{fieldName} was not in the correct format.";
        }

        /// <summary>
        /// Throws only when the attribute's Validation equals validationType and the regex finds no
        /// match anywhere; the message uses the attribute's Name rather than the pair-field name.
        /// </summary>
        private static void ValidateProperty( string propValue, PlugInPropertyAttribute plugInPropertyAttr, PluginValidationType validationType, string regex )
        {
            if ( plugInPropertyAttr.Validation == validationType && Regex.Matches( propValue, regex ).Count == 0 )
            {
                throw new ValidationException( GetErrorMessage( validationType, plugInPropertyAttr.Name ) );
            }
        }

        /// <summary>
        /// GetProperties with no binding flags returns only public properties, instance and static,
        /// of the runtime type.
        /// </summary>
        private static PropertyInfo[] GetPlugInProperties(IPlugIn plugin)
        {
            return plugin.GetType().GetProperties();
        }

        /// <summary>
        /// Reduces any property to the string the rules compare. A null property or value gives
        /// null; arrays are joined with "\r\n" from each element's ToString, so int[] {1, 2}
        /// becomes "1\r\n2". Any other value uses ToString, so a bool compares as "True" or
        /// "False".
        /// </summary>
        private static string GetPluginInPropertyValue( PropertyInfo prop, TPlugIn plugin )
        {
            if ( prop == null ) return null;

            
            var propValue = prop.GetValue( plugin, null );
            if ( propValue == null ) return null;

            if ( prop.PropertyType.IsArray )
            {
                string[] stringArray;
                if (prop.GetValue(plugin, null) is string[])
                    stringArray = (string[])prop.GetValue(plugin, null);
                else
                {
                    Array arr = propValue as Array;
                    if ( arr == null )
                        return null;

                    stringArray = new string[arr.Length];
                    for (int i = 0; i < arr.Length; i++)
                        stringArray.SetValue(arr.GetValue(i).ToString(), i);
                }
                return string.Join("\r\n", stringArray);
            }
            return propValue.ToString();
        }
    }
}
