using System;
using Continua.Common.Expressions;
using Continua.Shared.Variables;
using Continua.Stepping.Common;

namespace Continua.Stepping.Variables
{
    /// <summary>
    /// This class is used to conduct variable operations and toggle its variable validation
    /// </summary>
    public class VariableValidation
    {
        private readonly VariableNamespace _variables;
        public ISteppingLog Log { get; set; }

        /// <summary>
        /// Initialises an instance of the VariableValidation class.
        /// </summary>
        /// <param name="log"></param>
        /// <param name="variables"></param>
        public VariableValidation(ISteppingLog log, VariableNamespace variables)
        {
            _variables = variables;
            Log = log;
        }

        /// <summary>
        /// Initialises an instance of the VariableValidation class.
        /// </summary>
        /// <param name="variables"></param>
        public VariableValidation(VariableNamespace variables)
        {
            _variables = variables;
            Log = null;
        }

        /// <summary>
        /// Returns the collection of variables used in variable operations
        /// </summary>
        public VariableNamespace Variables { get => _variables; }

        /// <summary>
        /// Attempts to get a variable and set it to the specified value, providing that the value is valid for the pre-existing variable and the variable is not unknown
        /// </summary>
        /// <param name="name">The variable name.</param>
        /// <param name="value">The value to set the variable to.</param>
        /// <param name="maskedValue">A value to use for display of a message if the unmasked value should not be displayed as this needs to be the same length as value.</param>
        /// <param name="appendOrIncrement">True to that the new value should be appended to the existing value of an increase the existing value</param>
        /// <param name="skipIfNotDefined">Skip and return true if the variable cannot be found. It will not throw an exception</param>
        /// <param name="logBuildMessages">Adds the message to the build message collection if true</param>
        /// <returns>true, if the variable value of the language was set, the new value was valid for the existing value; otherwise false.</returns>
        public bool SetVariable(string name, string value, string maskedValue = null, bool appendOrIncrement = false, bool skipIfNotDefined = false, bool logBuildMessages = true)
        {
            // With no namespace the call can only fail; skipIfNotDefined turns the failure into a
            // warning and a true result so callers can carry on.
            if (_variables == null)
            {
                var message = $"Could not resolve variable '{name}' as the variable namespace has not been initialised.";
                if (!skipIfNotDefined)
                    throw new VariableNotFoundException(message);
                SendLogMessage(new Message(MessageStatusType.Warning, message, true), logBuildMessages);
                return true;
            }

            //If no masked value has been specified, just use the value
            if (maskedValue == null)
                maskedValue = value;

            //Get the variable
            Variable variable;
            try
            {
                variable = _variables.Resolve(name);
            }
            catch (VariableNotFoundException e)
            {
                if (!skipIfNotDefined)
                    throw;
                SendLogMessage(new Message(MessageStatusType.Warning, e.Message, true), logBuildMessages);

                // A missing variable counts as success when skipping is allowed, so callers cannot
                // tell it apart from a real set by the return value alone.
                return true;
            }


            // Expression variables take their value from an expression, so they are rejected
            // before any append, increment or set.
            if (variable.ElementType == ElementType.Expression)
            {
                SendLogMessage(new Message(MessageStatusType.Error, "Variable '%{0}%' is an expression variable and cannot be set to a new value", name), logBuildMessages);
                return false;
            }

            //Mask it if it should be masked
            if (variable.MaskValue)
                maskedValue = "masked";

            //Increment the variable if its a numeric variable
            if (appendOrIncrement)
            {
                switch (variable.ElementType)
                {
                    case ElementType.Numeric:
                        //Parse the variable value as a number

                        if (decimal.TryParse(value, out decimal increaseBy) && decimal.TryParse(variable.Value, out decimal currentValue))
                        {
                            // Both the increment and the current value must parse as decimals,
                            // e.g. current "2.5" plus "3" stores "5.5"; an unparsable current
                            // value is reported as if the new value were not numeric.
                            var newValue = currentValue + increaseBy;

                            //Increment the variable
                            _variables.SetValue(name, newValue.ToString(), false);
                            // Only when the caller passed no separate masked value (or it equals
                            // the value) are the amount and the computed total shown; a
                            // caller-supplied mask, or "masked" for a masked variable, is shown
                            // instead so neither is revealed.
                            string newMaskedValue = maskedValue == value ? $"now '{newValue}'" : maskedValue;
                            SendLogMessage(new Message(MessageStatusType.Success, "Variable '%{0}%' has been incremented by '{1}' and its value is {2}.", name, maskedValue == value ? (object)increaseBy : maskedValue, newMaskedValue), logBuildMessages);
                            return true;
                        }
                        SendLogMessage(new Message(MessageStatusType.Error, "Variable '%{0}%' is a numeric variable and it could not be incremented as the new value '{1}' is not numeric.", name, maskedValue), logBuildMessages);
                        return false;
                    // Date and time variables cannot be incremented or appended to; they can only
                    // be replaced through the plain set path.
                    case ElementType.Date:
                    case ElementType.Time:
                    case ElementType.DateTime:
                        SendLogMessage(new Message(MessageStatusType.Error, "Variable '%{0}%' is a '{1}' variable and '{1}' variables cannot be incremented.", name, variable.ElementType.ToString()), logBuildMessages);
                        return false;
                    // Any other type, including text, is appended as raw text with no validation.
                    default:
                        //Append the value
                        var newValueText = variable.Value + value;
                        // A masked variable shows a fixed run of asterisks here rather than the
                        // old value plus the mask, so neither part of the stored text is revealed.
                        var newMaskedValueText = variable.MaskValue ? "**********" : variable.Value + maskedValue;

                        //Append the variable value
                        _variables.SetValue(name, newValueText, false);
                        SendLogMessage(new Message(MessageStatusType.Success, "Variable '%{0}%' has had '{1}' appended to it and its value is now '{2}'.", name, maskedValue, newMaskedValueText), logBuildMessages);
                        return true;
                }
            }
            else switch (variable.ElementType)
            {
                //Set the variable value
                case ElementType.Numeric:
                    // The value is re-emitted from the parsed decimal, so for example " 007 " is
                    // stored as "7".
                    if (decimal.TryParse(value, out decimal newValue))
                    {
                        //Set the variable
                        _variables.SetValue(name, newValue.ToString(), false);
                        var messageValue = maskedValue == value ? newValue.ToString() : maskedValue;
                        SendLogMessage(new Message(MessageStatusType.Success, "Variable '%{0}%' has been set to '{1}'.", name, messageValue), logBuildMessages);
                        return true;
                    }
                    SendLogMessage(new Message(MessageStatusType.Error, "Variable '%{0}%' could not be set to the value '{1}' as that is not a valid Number.", name, maskedValue), logBuildMessages);
                    return false;
                case ElementType.Date:
                case ElementType.Time:
                case ElementType.DateTime:
                    return UpdateDateTimeVariables(value, maskedValue, name, variable.ElementType, logBuildMessages);
                default:
                    // Overrides the earlier "masked" text with asterisks for plain text variables.
                    if (variable.MaskValue)
                        maskedValue = "**********";

                    _variables.SetValue(name, value, false);
                    SendLogMessage(new Message(MessageStatusType.Success, "Variable '%{0}%' has been set to '{1}'.", name, maskedValue), logBuildMessages);
                    return true;
            }
        }

        private bool UpdateDateTimeVariables(string newValue, string maskedValue, string variableName, ElementType type, bool logBuildMessages)
        {
            //Attempt to convert the specified value to a date/time value
            string dateTimeFormat = type == ElementType.Time ? "HH:mm:ss'Z'" :
                                    type == ElementType.Date ? "yyyy-MM-dd'Z'" :
                                    "yyyy-MM-dd'T'HH:mm:ss'Z'";

            // Parsing is culture- and format-lenient, but the stored text is always one fixed UTC
            // format for the variable's type, e.g. a DateTime is stored as
            // "yyyy-MM-ddTHH:mm:ssZ".
            if (DateTime.TryParse(newValue, out DateTime newDateTime))
            {
                //Convert to UTC, except a date given with no zone, which is kept as that calendar date
                if (type != ElementType.Date || newDateTime.Kind != DateTimeKind.Unspecified)
                    newDateTime = newDateTime.ToUniversalTime();

                //Set the types old value to the new specified value
                string newMaskedValue = maskedValue == newValue ? newDateTime.ToString(dateTimeFormat) : maskedValue;
                _variables.SetValue(variableName, newDateTime.ToString(dateTimeFormat), false);
                SendLogMessage(new Message(MessageStatusType.Success, "Variable '%{0}%' has been set to '{1}' (UTC).", variableName, newMaskedValue), logBuildMessages);
                return true;
            }
            //Report the error
            string err = maskedValue == newValue ? newValue : maskedValue;
            SendLogMessage(new Message(MessageStatusType.Error, "Variable '%{0}%' could not be set to the value '{1}' as that is not a valid {2}.", variableName, err, type), logBuildMessages);
            return false;
        }

        private void SendLogMessage(Message message, bool logBuildMessages)
        {
            // Messages go to the log only when a log exists and the caller asked for logging;
            // otherwise only non-success messages are kept in ValidationMessage, so a later
            // success never clears an earlier failure text.
            if (Log != null && logBuildMessages)
            {
                Log.OnMessage(message, false, MessageLocationType.Stage, false);
            }
            else if (message.MessageType != MessageStatusType.Success)
            {
                // Kept for callers that run without a log or with logging turned off, so the
                // reason for a failure or warning can still be read back.
                ValidationMessage = message.Text;
            }
        }

        public string ValidationMessage { get; set; }
    }
}
