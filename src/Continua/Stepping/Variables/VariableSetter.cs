/*
 * Changes variable values for build steps and checks proposed changes beforehand. SetVariable
 * resolves the named variable in the given namespace or its parent and refuses Expression
 * variables. It then either appends or increments, or replaces the value. Numbers and dates are
 * parsed by element type, and a regex can rewrite the current value. Each outcome becomes a
 * Message that goes to the stepping log when one is set and logBuildMessages is true, and
 * otherwise to Messages, which SetVariable clears at its start. ValidateVariableValues only adds
 * to Messages. For masked and Password variables, SetVariable's messages show asterisks in place
 * of the update value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ElementType = Continua.Common.Expressions.ElementType;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Variables;
using Continua.Stepping.Common;

namespace Continua.Stepping.Variables
{
    public class VariableSetter
    {
        /// <summary>
        /// May be null, as the one-argument constructor leaves it. Every message then goes to
        /// Messages.
        /// </summary>
        public ISteppingLog Log { get; set; }
        /// <summary>
        /// The lookup namespace. It may be null, which both SetVariable and ValidateVariableValues
        /// report.
        /// </summary>
        private readonly VariableNamespace _variables;

        public VariableSetter(ISteppingLog log, VariableNamespace variables)
        {
            _variables = variables;
            Log = log;
            Messages = new List<Message>();
        }

        public VariableSetter(VariableNamespace variables)
        {
            _variables = variables;
            Log = null;
            Messages = new List<Message>();
        }

        public VariableNamespace Variables => _variables;

        /// <summary>
        /// Sets the value of the variable with the given name. 
        /// </summary>
        /// <returns>
        /// true if the value of the variable was set, othewise false.
        /// </returns>
        public bool SetVariable(string name, string value, string maskedValue = null, bool appendOrIncrement = false, string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false, bool skipIfNotDefined = false, VariableNamespaceToSet namespacesToSet = VariableNamespaceToSet.Current, bool onAgent = true, bool logBuildMessages = false)
        {
            MaskedString updateValue;
            // This overload defaults namespacesToSet to Current and onAgent to true, unlike the
            // overload it calls, whose defaults are Resolved and false. The resulting MaskedString
            // is discarded.
            return SetVariable(name, value, out updateValue, maskedValue, appendOrIncrement, regExPattern, regExIgnoreCase, regExFirstMatchOnly, skipIfNotDefined, namespacesToSet, onAgent, logBuildMessages);
        }

        /// <summary>
        /// Resolves the variable with the given name.
        /// </summary>
        public bool TryResolveVariable(string variableName, out Variable variable)
        {
            variable = null;
            Variable theVariable;
            // On failure, variable stays null and false is returned.
            if (!_variables.TryResolve(variableName, out theVariable))
                return false;
            variable = theVariable;
            return true;
        }

        /// <summary>
        /// Sets the value of the variable.
        /// </summary>
        /// <returns>
        /// true if the value of the variable was set, othewise false.
        /// </returns>
        public bool SetVariable(string name, string updateValue, out MaskedString variableValue, string maskedValue = null, bool appendOrIncrement = false, string regExPattern = null, bool regExIgnoreCase = false, bool regExFirstMatchOnly = false, bool skipIfNotDefined = false, VariableNamespaceToSet namespaceToSet = VariableNamespaceToSet.Resolved, bool onAgent = false, bool logBuildMessages = false)
        {
            // After the call, Messages holds only this call's messages, apart from those routed to
            // the log.
            Messages.Clear();

            var variableNamespace = _variables;

            // With ResolvedParent, lookup starts at the parent namespace. A null parent is handled
            // by the check below.
            if (namespaceToSet == VariableNamespaceToSet.ResolvedParent)
            {
                // if the namespace passed in is a build, actually set the variable on the parent namespace
                variableNamespace = _variables.Parent;
            }

            variableValue = null;



            // With skipIfNotDefined, a missing namespace is reported as a warning and the call
            // returns true as if it had succeeded. Otherwise it throws.
            if (variableNamespace == null)
            {
                string errorMsg = "Could not resolve variable '" + name + "' as the variable namespace has not been initialised.";
                if (!skipIfNotDefined) throw new VariableNotFoundException(errorMsg);
                SendLogMessage(new Message(MessageStatusType.Warning, errorMsg, true), logBuildMessages);
                return true;
            }

            // From here on, maskedValue differing from updateValue is the sign that the value is
            // masked, and that test chooses the text used in messages and in MaskedValue.
            if (maskedValue == null) maskedValue = updateValue;

            Variable variable;
            if (!variableNamespace.TryResolve(name, out variable))
            {
                string errorMsg = "Could not resolve variable '" + name + "' as it does not exist.";
                // The same skip rule as for a missing namespace: a warning and true, or
                // VariableNotFoundException.
                if (!skipIfNotDefined) throw new VariableNotFoundException(name, errorMsg);
                SendLogMessage(new Message(MessageStatusType.Warning, errorMsg, true), logBuildMessages);
                return true;
            }

            if (variable.ElementType == ElementType.Expression)
            {
                SendLogMessage(new Message(MessageStatusType.Error, "Variable '" + name + "' is an expression variable and cannot be set to a new value", true), logBuildMessages);
                // Refused with an error message and false rather than an exception.
                return false;
            }

            // Masked and Password variables never show their new value in messages.
            if (variable.MaskValue || variable.ElementType == ElementType.Password)
            {
                maskedValue = "**********";
            }

            // The variable may belong to an outer namespace than the one searched, when it was
            // resolved from there.
            var ns = variable.Namespace;
            if (ns == null)
            {
                SendLogMessage(new Message(MessageStatusType.Error, "Variable '" + name + "' does not have a namespace!", true), logBuildMessages);
                return false;
            }

            //Which namespace are we target, server or build
            var targetNamespace = namespaceToSet == VariableNamespaceToSet.Current ? variableNamespace : ns;

            //build|agent|server {namespace} variable "name"
            var nsName = targetNamespace.Name.ToLowerInvariant();
            // The conditional operator binds more loosely than +, so a namespace named "Build"
            // yields just "Build ", without the name. For a namespace named "Project" with onAgent
            // false, the text is "Server project ", and the next line makes it "Server project
            // variable 'X'".
            var updatedVariableDescription = targetNamespace.Name == "Build" ? "Build " : (onAgent ? "Agent " : "Server ") + nsName + " ";
            updatedVariableDescription += $"variable '{name}'";

            //Append or Increment existing variable
            if (appendOrIncrement)
            {
                // Every path in this branch returns, so regExPattern is ignored when appending or
                // incrementing.
                switch (variable.ElementType)
                {
                    case ElementType.Numeric:
                        decimal updateValueNumber, oldValueNumber;
                        // Both values must parse. For example, a stored "5" incremented by "2.5"
                        // is stored as "7.5".
                        if (decimal.TryParse(updateValue, out updateValueNumber) && decimal.TryParse(variable.Value, out oldValueNumber))
                        {
                            var number = oldValueNumber + updateValueNumber;
                            var numberString = number.ToString();
                            targetNamespace.SetValue(name, numberString);

                            variableValue = new MaskedString(numberString);
                            // The masked text was replaced by asterisks above, so it differs from
                            // the update value and is shown in place of the result and the amount.
                            if (maskedValue != updateValue)
                            {
                                //If the value is masked use the masked value
                                variableValue.MaskedValue = maskedValue;
                            }

                            // Unmasked, the message reads "... has been incremented by '2.5' and
                            // its value is 7.5." When masked, asterisks replace both the amount
                            // and the result.
                            SendLogMessage(new Message(MessageStatusType.Information, updatedVariableDescription + " has been incremented by '" + (maskedValue != updateValue ? maskedValue : updateValueNumber.ToString()) + "' and its value is " + variableValue.MaskedValue + ".", true), logBuildMessages);
                            return true;
                        }

                        // this was a legacy action and we want the shouldContinue attribute to remain the same
                        SendLogMessage(new Message(MessageStatusType.Error, "Variable '" + name + "' is a numeric variable and it could not be incremented as the new value '" + maskedValue + "' is not numeric.", true), logBuildMessages);
                        // Failure is reported through the return value and the message, not by
                        // throwing.
                        return false;

                    case ElementType.DateTime:
                    case ElementType.Date:
                    case ElementType.Time:
                        SendLogMessage(new Message(MessageStatusType.Error, $"Variable '{name}' is a '{variable.ElementType}' variable and '{variable.ElementType}' variables cannot be incremented or appended to.", true), logBuildMessages);
                        return false;

                    default:
                        // Plain string concatenation: a stored "1.2" with ".3" appended becomes
                        // "1.2.3".
                        var newValue = variable.Value + updateValue;
                        // For a MaskValue variable the whole shown result is asterisks. Otherwise
                        // the old value is followed by the shown form of the update.
                        var maskedNewValue = variable.MaskValue ? "**********" : variable.Value + maskedValue;
                        targetNamespace.SetValue(name, newValue);
                        variableValue = new MaskedString(newValue, maskedNewValue);
                        SendLogMessage(new Message(MessageStatusType.Information, updatedVariableDescription + " has had '" + maskedValue + "' appended to it and its value is now '" + maskedNewValue + "'.", true), logBuildMessages);
                        return true;
                }
            }

            switch (variable.ElementType)
            {
                case ElementType.Numeric:
                    decimal updateValueDecimal;
                    // The update must parse even when a regex is given, because the parsed number
                    // becomes the replacement text.
                    if (!decimal.TryParse(updateValue, out updateValueDecimal))
                    {
                        // this was a legacy action and we want the shouldContinue attribute to remain the same
                        SendLogMessage(new Message(MessageStatusType.Error, "Variable '" + name + "' could not be set to the value '" + maskedValue + "' as that is not a valid Number.", true), logBuildMessages);
                        return false;
                    }
                    // Re-rendering through decimal normalises the text, for example "007" becomes
                    // "7".
                    var newDecimalValue = updateValueDecimal.ToString();

                    if (!string.IsNullOrEmpty(regExPattern))
                    {
                        // problem in some legacy code (revert.multi.file action for example) is that the variable value sometimes appears as "211.0000"
                        var currentValue = variable.Value;
                        decimal decimalValue;
                        // The current value is also re-rendered through decimal before matching,
                        // so the pattern sees it in the same form as the update.
                        if (decimal.TryParse(variable.Value, out decimalValue))
                        {
                            currentValue = decimalValue.ToString();
                        }
                        // The pattern is matched against the current value and the number is the
                        // replacement, so the regex result becomes the new value. For example,
                        // current "1500", pattern "^15" and update "20" give "2000".
                        if (!TryRegexReplace(name, currentValue, maskedValue, regExPattern, newDecimalValue, regExIgnoreCase, regExFirstMatchOnly, logBuildMessages, out newDecimalValue))
                            return false;
                    }

                    variableValue = new MaskedString(newDecimalValue);
                    if (maskedValue != updateValue)
                    {
                        //If the value is masked use the masked value
                        variableValue.MaskedValue = maskedValue;
                    }
                    // This is an ordinal string comparison with the stored text. A stored "5.0"
                    // and a new "5" therefore count as a change and are written.
                    if (variable.Value == newDecimalValue)
                    {
                        // problem in some legacy code (make.release.labels) is that the status got warning set
                        // and that has an effect in other consuming code later
                        // so this does not affect status in our version of the code
                        var oldValue = variable.MaskValue ? "**********" : variable.Value;
                        // The wording depends on whether the variable lives in the Build namespace
                        // or comes from an outer one. Nothing is written, and the result is still
                        // success.
                        var alreadyMessage = variable.Namespace.Name == "Build" ? "is already set to" : "already inherits the value";
                        SendLogMessage(new Message(MessageStatusType.Information, updatedVariableDescription + " " + alreadyMessage + " '" + oldValue + "'. It will not be updated.", true), logBuildMessages);
                        return true;
                    }

                    targetNamespace.SetValue(name, newDecimalValue);
                    SendLogMessage(new Message(MessageStatusType.Information, updatedVariableDescription + " has been set to '" + variableValue.MaskedValue + "'.", true), logBuildMessages);
                    return true;

                case ElementType.DateTime:
                case ElementType.Date:
                case ElementType.Time:
                    // Parsing, UTC formatting, the regex and the unchanged check for date types
                    // are handled together in UpdateDateTimeVariables.
                    return UpdateDateTimeVariables(variable, updateValue, maskedValue, regExPattern, regExIgnoreCase, regExFirstMatchOnly, variable.ElementType, updatedVariableDescription, targetNamespace, logBuildMessages, out variableValue);

                default:
                    if (variable.MaskValue || variable.ElementType == ElementType.Password)
                    {
                        maskedValue = "**********";
                    }

                    var newValue = updateValue;
                    // For text variables, the update is used as the regex replacement, so it may
                    // hold substitutions. For example, current "v1.2", pattern "v(\d+)" and update
                    // "r$1" give "r1.2".
                    if (!string.IsNullOrEmpty(regExPattern))
                    {
                        var oldValue = variable.Value;
                        if (!TryRegexReplace(name, oldValue, maskedValue, regExPattern, updateValue, regExIgnoreCase, regExFirstMatchOnly, logBuildMessages, out newValue))
                            return false;
                    }
                    // Created before the unchanged check, so the out value is set even when
                    // nothing is written.
                    variableValue = new MaskedString(newValue);
                    if (maskedValue != updateValue)
                    {
                        //If the value is masked use the masked value
                        variableValue.MaskedValue = maskedValue;
                    }
                    // Like the numeric case: an identical value is reported and left unwritten,
                    // and the call returns true.
                    if (variable.Value == newValue)
                    {
                        // see the comment for the same situation in decimals above
                        var oldValue = variable.MaskValue ? "**********" : variable.Value;
                        var alreadyMessage = variable.Namespace.Name == "Build" ? "is already set to" : "already inherits the value";
                        SendLogMessage(new Message(MessageStatusType.Information, updatedVariableDescription + " " + alreadyMessage + " '" + oldValue + "'. It will not be updated.", true), logBuildMessages);
                        return true;
                    }

                    targetNamespace.SetValue(name, newValue);
                    SendLogMessage(new Message(MessageStatusType.Information, updatedVariableDescription + " has been set to '" + variableValue.MaskedValue + "'.", true), logBuildMessages);
                    return true;
            }
        }

        /// <summary>
        /// Validates that the given attributes can be used to update the variable.
        /// </summary>
        /// <returns>
        /// true if the variable value can be updated, otherwise false.
        /// </returns>
        public bool ValidateVariableValues(string name, string updateValue, bool settingServerVariable = false, bool appendOrIncrement = false, string regExPattern = null)
        {
            // Reports problems only by adding to Messages, without clearing them first. Unlike
            // SetVariable, it always looks up in _variables and never in its parent.
            if (_variables == null)
            {
                Messages.Add(new Message(MessageStatusType.Error, "Could not resolve variable '" + name + "' as the variable namespace has not been initialised.", true));
                return false;
            }

            Variable variable;
            if (!_variables.TryResolve(name, out variable))
            {
                Messages.Add(new Message(MessageStatusType.Error, "Could not resolve variable '" + name + "' as it does not exist.", true));
                return false;
            }

            if (variable.ElementType == ElementType.Expression)
            {
                Messages.Add(new Message(MessageStatusType.Error, "Variable '" + name + "' is an expression variable and cannot be set to a new value", true));
                return false;
            }

            var variableNamespace = variable.Namespace;
            // Extra checks apply only when a server variable is being set and the name resolved to
            // the Build namespace. The parent must hold a variable of that name, and it must not
            // come from the "Environment" namespace.
            if (settingServerVariable && variableNamespace.Name == "Build")
            {
                //If we are updating a server variable, look it up in the server namespace
                var new_ns = variableNamespace.Parent;
                Variable serverVariable;
                if (new_ns == null || !new_ns.TryResolve(name, out serverVariable) || serverVariable?.Namespace == null)
                {
                    Messages.Add(new Message(MessageStatusType.Error, "No server variable was found for variable '" + name + "'.", true));
                    return false;
                }
                variableNamespace = serverVariable.Namespace;
                if (variableNamespace.Name == "Environment")
                {
                    Messages.Add(new Message(MessageStatusType.Error, "Only Configuration, Project and Configuration server variables can be set using build actions. Variable '" + name + "' is an Environment variable.", true));
                    return false;
                }
            }

            // When IsExpression is true, the numeric and date checks below are skipped, since the
            // final value is known only after evaluation.
            var expression = updateValue.IsExpression();

            if (appendOrIncrement)
            {
                // Mirrors SetVariable's append and increment rules. Text types accept anything,
                // and regex patterns are not checked on this path.
                switch (variable.ElementType)
                {
                    case ElementType.Numeric:
                        decimal updateValueNumber;
                        if (!expression && !decimal.TryParse(updateValue, out updateValueNumber))
                        {
                            // this was a legacy action and we want the shouldContinue attribute to remain the same
                            Messages.Add(new Message(MessageStatusType.Error, "Variable '" + name + "' is a numeric variable and it could not be incremented as the new value '" + updateValue + "' is not numeric.", true));
                            return false;
                        }
                        return true;

                    case ElementType.DateTime:
                    case ElementType.Date:
                    case ElementType.Time:
                        Messages.Add(new Message(MessageStatusType.Error, $"Variable '{name}' is a '{variable.ElementType}' variable and '{variable.ElementType}' variables cannot be incremented or appended to.", true));
                        return false;

                    default:
                        return true;
                }
            }

            if (!string.IsNullOrEmpty(regExPattern))
            {
                if (!IsValidRegex(regExPattern))
                {
                    Messages.Add(new Message(MessageStatusType.Error, "The Pattern '" + regExPattern + "' is not a valid regular expression.", true));
                    return false;
                }
                // if it contains a replacement value, all bets are off.
                if (string.IsNullOrWhiteSpace(updateValue) || updateValue.Contains("$")) return true;
            }

            if (expression) return true;

            switch (variable.ElementType)
            {
                case ElementType.Numeric:
                    decimal updateValueDecimal;
                    if (!decimal.TryParse(updateValue, out updateValueDecimal))
                    {
                        // this was a legacy action and we want the shouldContinue attribute to remain the same
                        Messages.Add(new Message(MessageStatusType.Error, "Variable '" + name + "' could not be set to the value '" + updateValue + "' as that is not a valid Number.", true));
                        return false;
                    }
                    return true;

                case ElementType.DateTime:
                case ElementType.Date:
                case ElementType.Time:
                    DateTime updateValueDate;
                    // Uses the same DateTime.TryParse as UpdateDateTimeVariables, so any value
                    // accepted here also parses when it is set.
                    if (!DateTime.TryParse(updateValue, out updateValueDate))
                    {
                        Messages.Add(new Message(MessageStatusType.Error, $"Variable '{name}' could not be set to the value '{updateValue}' as that is not a valid {variable.ElementType}.", true));
                        return false;
                    }
                    return true;

                default:
                    return true;
            }
        }

        private bool IsValidRegex(string regExPattern)
        {
            // An empty or whitespace-only pattern counts as invalid, although SetVariable simply
            // skips empty patterns.
            if (string.IsNullOrWhiteSpace(regExPattern)) return false;
            try
            {
                // Matching against an empty string is enough to make Regex parse the pattern. A
                // parse error surfaces as an ArgumentException.
                Regex.Match(string.Empty, regExPattern);
            }
            catch (ArgumentException)
            {
                return false;
            }


            return true;
        }

        /// <summary>
        /// Attempts to replace all occurences of the given pattern with the given value in the current value.
        /// </summary>
        /// <returns>
        /// true if the value was replaced, otherwise false.
        /// </returns>
        private bool TryRegexReplace(string name, string currentValue, string maskedCurrentValue, string regExPattern, string replacementValue, bool ignoreCase, bool firstMatchOnly, bool logBuildMessages, out string newValue)
        {
            // Counts matches in the evaluator. With firstMatchOnly, each later match returns its
            // own text unchanged. For example, "a-b-c" with pattern "-" and replacement "+" gives
            // "a+b-c" instead of "a+b+c". match.Result expands substitutions such as $1 and $$.
            int replacements;
            // A null replacement becomes empty, so matches are deleted.
            if (replacementValue == null) replacementValue = string.Empty;
            try
            {
                replacements = 0;
                var options = ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None;
                newValue = Regex.Replace(currentValue, regExPattern, (match =>
                {
                    replacements++;
                    return firstMatchOnly && replacements > 1 ? match.Value : match.Result(replacementValue);
                }), options);

                // No match only warns. Regex.Replace then returns the input unchanged and the
                // method still returns true.
                if (replacements == 0)
                {
                    var message = new Message(MessageStatusType.Warning, "The regular expression pattern '" + regExPattern + "' did not match the value '" + maskedCurrentValue + "' of variable '" + name + "'.", true);
                    SendLogMessage(message, logBuildMessages);
                }
            }
            catch (Exception ex)
            {
                // The replacement is hidden only when the current value is shown as asterisks.
                var maskedReplacementValue = maskedCurrentValue == "**********" ? "**********" : replacementValue;
                var message = new Message(MessageStatusType.Error, "An error occurred when replacing the value '" + maskedCurrentValue + "' of variable '" + name + "' using the regular expression pattern '" + regExPattern + "' and replacement pattern '" + maskedReplacementValue + "': " + ex.Message + ".", true);
                SendLogMessage(message, logBuildMessages);
                newValue = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Parses the update with DateTime.TryParse and converts it to UTC. A value of unspecified
        /// kind is treated as local time by ToUniversalTime. The result is formatted by type: for
        /// example, Time "14:30" on a machine at UTC+2 becomes "12:30:00Z". It then applies the
        /// optional regex, skips an unchanged value and writes the rest to the target namespace.
        /// </summary>
        private bool UpdateDateTimeVariables(Variable variable, string updateValue, string maskedUpdateValue, string regExPattern, bool regExIgnoreCase, bool regExFirstMatchOnly, ElementType type, string variableDescription, VariableNamespace variableNamespaceToSet, bool logBuildMessages, out MaskedString variableValue)
        {
            variableValue = null;
            var varName = variable.Name;
            var oldValue = variable.Value;
            var maskedOldValue = variable.MaskValue ? "**********" : oldValue;

            DateTime updateValueDate;
            if (!DateTime.TryParse(updateValue, out updateValueDate))
            {
                // this was a legacy action and we want the shouldContinue attribute to remain the same
                var maskedValue = maskedUpdateValue ?? updateValue;
                // maskedUpdateValue is non-null when called from SetVariable, so the ?? fallback
                // applies only to null input.
                SendLogMessage(new Message(MessageStatusType.Error, $"Variable '{varName}' could not be set to the value '{maskedValue}' as that is not a valid {type}.", true), logBuildMessages);
                return false;
            }

            updateValueDate = updateValueDate.ToUniversalTime();
            var dateTimeFormat = type == ElementType.Time ? "HH:mm:ss'Z'" : (type == ElementType.Date ? "yyyy-MM-dd'Z'" : "yyyy-MM-dd'T'HH:mm:ss'Z'");
            var updatedValue = updateValueDate.ToString(dateTimeFormat);
            // Unmasked updates are shown in their formatted UTC form, while masked ones keep the
            // masked text.
            var maskedUpdatedValue = maskedUpdateValue == updateValue ? updatedValue : maskedUpdateValue;
            if (!string.IsNullOrEmpty(regExPattern))
            {
                // The formatted value is the replacement pattern, applied to the old stored text.
                if (!TryRegexReplace(varName, oldValue, maskedOldValue, regExPattern, updatedValue, regExIgnoreCase, regExFirstMatchOnly, logBuildMessages, out updatedValue))
                    return false;
            }

            variableValue = new MaskedString(updatedValue, maskedUpdatedValue);
            // The stored text is compared with the formatted result, so an equal instant stored in
            // another format still counts as a change.
            if (variable.Value == updatedValue)
            {
                // see the comment for the same situation in decimals above
                var oldOtherValue = variable.MaskValue ? "**********" : variable.Value;
                var alreadyMessage = variable.Namespace.Name == "Build" ? "is already set to" : "already inherits the value";
                SendLogMessage(new Message(MessageStatusType.Information, variableDescription + " " + alreadyMessage + " '" + oldOtherValue + "'. It will not be updated.", true), logBuildMessages);
                return true;
            }

            variableNamespaceToSet.SetValue(varName, updatedValue);
            SendLogMessage(new Message(MessageStatusType.Information, variableDescription + " has been set to '" + maskedUpdatedValue + "' (UTC).", true), logBuildMessages);
            return true;
        }

        private void SendLogMessage(Message message, bool logBuildMessages)
        {
            // The log is used only when it exists and the caller asks for build messages.
            // Otherwise the message stays in Messages for the caller to read.
            if (Log != null && logBuildMessages)
            {
                Log.OnMessage(message, false, MessageLocationType.Stage);
            }
            else
            {
                Messages.Add(message);
            }
        }
        /// <summary>
        /// Shared by SetVariable, which clears it on each call, and ValidateVariableValues, which
        /// only adds to it.
        /// </summary>
        public List<Message> Messages { get; set; }


        // legacy compatibility
        public List<Message> ErrorMessages => Messages.Where(m => m.MessageType == MessageStatusType.Error).ToList();
        /// <summary>
        /// Builds a new list of the error and warning messages on each access.
        /// </summary>
        public List<Message> ErrorOrWarningMessages => Messages.Where(m => m.MessageType.In(MessageStatusType.Error, MessageStatusType.Warning)).ToList();

        /// <summary>
        /// Controls where SetVariable looks the variable up and where it writes the new value.
        /// </summary>
        public enum VariableNamespaceToSet
        {
            /// <summary>
            /// Writes into the namespace used for the lookup.
            /// </summary>
            Current,
            /// <summary>
            /// Writes into the namespace that owns the resolved variable.
            /// </summary>
            Resolved,
            /// <summary>
            /// Looks up in the parent namespace, then writes into the namespace that owns the
            /// resolved variable.
            /// </summary>
            ResolvedParent
        }
    }
}
