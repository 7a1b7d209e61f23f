using Continua.API.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Continua.Modules.Builds.API.Actions
{
    /// <summary>
    /// Base class for build actions. Provides support for storing process output
    /// with regexes to variables, and checking output for failure or warning text.
    /// </summary>
    public class BuildAction : Continua.Stepping.Common.Action, IExecutable<IBuildSteppingContext>
    {
        /// <summary>
        /// Stands in for a protected value that was not copied with the action.
        /// </summary>
        protected const string ProtectedPropertyPlaceHolder = "_ʘʘ_(Not Copied)_ʘʘ_";

        #region Properties
        /// <summary>
        /// Ignore warnings flag. Overrides the Action's default IgnoreWarnings property.
        /// </summary>
        [PlugInProperty("Options", "Ignore warnings", Type = PlugInPropertyType.Boolean, Default = "False", Group = "Options", Order = 999)]
        public override bool IgnoreWarnings { get; set; }
        #endregion

        ///<inheritdoc/>
        public virtual bool Execute(IBuildSteppingContext context)
        {
            return false;
        }

        public virtual bool RequiresLicense()
        {
            return false;
        }

        ///<inheritdoc/>
        public virtual IEnumerable<string> GetAgentRequirements()
        {
            return Array.Empty<string>();
        }

        /// <summary>
        /// Each entry pairs a compiled regex with the variable it feeds and, when present, the
        /// actual name of its 'ci' group as the regex spells it.
        /// </summary>
        private readonly List<(Regex Regex, string VariableName, string GroupValueName)> _outputVariableRegexes = new List<(Regex Regex, string VariableName, string GroupValueName)>();
        /// <summary>
        /// Holds matched values keyed by variable name until SetOutputVariables copies them into
        /// the build; it is cleared only by LoadOutputVariableRegexes.
        /// </summary>
        private readonly Dictionary<string, string> _outputVariableValues = new Dictionary<string, string>();

        /// <summary>
        /// If output matches are found, take the value of the first line of output that is matched. Regardless of the value of this property, variables will not be overwritten outside the current action's execution.
        /// </summary>
        public virtual bool TakeFirstOutputMatchLine { get; set; }

        /// <summary>
        /// JSON string specifying variable names and the regular expressions to match against appended log output
        /// </summary>
        public virtual string OutputVariables { get; set; }
        /// <summary>
        /// Text shown to users; it must stay in step with the group precedence in
        /// MatchOutputVariables: 'ci' group, then group 1, then the whole match.
        /// </summary>
        protected const string _outputVariablesHelpText = "If any match is found, then the variable will be set to the value of the first match found. If capturing groups are used in the regular expression, then this will affect the value as follows:<br /><br />\r\n<ul>" +
            "<li>If the regular expression defines a named group called 'ci', then the value of the 'ci' named group will be stored to the variable. E.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (\\d+); Warn: (?&lt;ci&gt;\\d+)', the variable with be set to value '14'.<br /></li>\r\n<li>Otherwise if any groups are captured other than the full match group, then the value of first group will be stored to the variable. E.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (\\d+); Warn: (\\d+)', the variable with be set to value '6'.<br /></li>\r\n<li>Finally if no groups are captured other than the full match group, then the full match will be stored to the variable.<br />\r\ne.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (?:\\d+); Warn: (?:\\d+)', the variable with be set to value 'Err: 6; Warn: 14'.</li></ul>";
        /// <summary>
        /// Determines if the regular expression matches against text with differing cases (e.g. RegexOptions.IgnoreCase).
        /// </summary>
        public virtual bool CaseSensitiveOutputMatch { get; set; }

        /// <summary>
        /// Loads the execution context's expanded output variables and
        /// builds a list of regular expressions specified in the action's
        /// OutputVariables property. Each regular expression will have
        /// an associated build variable name to store the matched value to.
        /// If capturing groups include one named 'ci' in the regular expression
        /// then the value captured in the 'ci' capturing group will be stored in the build variable specified.
        /// Otherwise this must be used in conjunction with the unnamed or 
        /// named capturing groups.
        /// </summary>
        protected void LoadOutputVariableRegexes(IBuildSteppingContext context)
        {
            // Both collections are cleared first so a repeated load never carries regexes or
            // values over from an earlier execution.
            _outputVariableValues.Clear();
            _outputVariableRegexes.Clear();
            // "[]" is an empty JSON list, so it is skipped without parsing.
            if (string.IsNullOrWhiteSpace(OutputVariables) || OutputVariables == "[]")
            {
                return;
            }
            var outputVariables = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(OutputVariables);
            if (outputVariables == null)
            {
                return;
            }

            foreach (var outputPair in outputVariables)
            {
                // check empty or just whitespace. If var name empty, regex is useless as no var will be set.
                if (!string.IsNullOrWhiteSpace(outputPair.Key)
                    && !string.IsNullOrWhiteSpace(outputPair.Value))
                {
                    Regex regex;
                    try
                    {
                        // Compiled is always set; IgnoreCase is added only when case-sensitive
                        // matching is off. ValidateOutputVariableRegexes must build the same
                        // options so validation and execution agree.
                        var regexOptions = CaseSensitiveOutputMatch ? RegexOptions.Compiled : RegexOptions.Compiled | RegexOptions.IgnoreCase;
                        regex = new Regex(outputPair.Value, regexOptions);
                    }
                    catch (Exception e)
                    {
                        // An invalid pattern is logged as a failure and skipped, so the remaining
                        // pairs still load.
                        context.SendLogMessage(new Message(MessageStatusType.Error, $"Output variable regular expression '{outputPair.Value}' for variable '{outputPair.Key}' is invalid: {e.Message}", true));
                        continue;
                    }
                    // Keeps the group name as written (e.g. "CI"), because Groups[] lookup by name
                    // is case sensitive and needs the exact spelling.
                    var groupValueNameFound = regex.GetGroupNames().FirstOrDefault(x => x.ToLower() == "ci"); // case insensitive. group name 'ci' matches lower or uppercase.
                    _outputVariableRegexes.Add((Regex: regex, VariableName: outputPair.Key, GroupValueName: groupValueNameFound));
                }
            }
        }

        // process output regex extracting into variables.
        /// <summary>
        /// If a valid regular expression was found that has a named capturing group of 'ci' then match the line
        /// and add or overwrite the variable name with the captured group value. This allows for overwriting
        /// with later output matches.
        /// </summary>
        protected void MatchOutputVariables(string processOutput)
        {
            if (_outputVariableRegexes == null
                || _outputVariableRegexes.Count < 1
                || string.IsNullOrEmpty(processOutput))
            {
                return;
            }

            // Output is matched line by line, so a pattern can never span a line break; blank
            // lines are dropped.
            foreach (var splitLine in processOutput.SplitWithYield(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (var outputPair in _outputVariableRegexes)
                {
                    if (!string.IsNullOrEmpty(outputPair.VariableName))
                    {
                        string matchingString;
                        try
                        {
                            var match = outputPair.Regex.Match(splitLine);
                            if (!match.Success)
                            {
                                continue;
                            }

                            if (!string.IsNullOrEmpty(outputPair.GroupValueName))
                            {
                                // The named group wins even when other groups exist, e.g. 'Err:
                                // (\d+); Warn: (?<ci>\d+)' on 'Err: 6; Warn: 14' gives '14'.
                                matchingString = match.Groups[outputPair.GroupValueName]?.Value;
                            }
                            else if (match.Groups.Count > 1)
                            {
                                // if more than one group then save the first group value.
                                // here we assume that the first group is the one with the output needed.
                                matchingString = match.Groups[1]?.Value;
                            }
                            else
                            {
                                matchingString = match.Groups[0]?.Value;
                            }
                        }
                        catch (Exception e)
                        {
                            // A matching failure is stored as the error token plus the message
                            // instead of a value, so SetOutputVariables can report it as a warning
                            // rather than set the variable.
                            matchingString = _errorToken + e.Message;
                        }
                        // With TakeFirstOutputMatchLine the first stored value is kept; otherwise
                        // each later matching line overwrites, so the last match wins.
                        if (!TakeFirstOutputMatchLine || !_outputVariableValues.ContainsKey(outputPair.VariableName))
                        {
                            _outputVariableValues[outputPair.VariableName] = matchingString;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Iterates the matched variable names with values and inserts them into the context variables dictionary.
        /// Sends error messages to the context log.
        /// </summary>
        protected void SetOutputVariables(IBuildSteppingContext context)
        {
            if (_outputVariableValues == null || _outputVariableValues.Count < 1)
            {
                return;
            }
            foreach (var kvp in _outputVariableValues)
            {
                // Values carrying the error token are reported and never written to the build
                // variable.
                if (kvp.Value.StartsWith(_errorToken))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Warning, $"An error occurred while matching process output for the variable '{kvp.Key}': {kvp.Value.Substring(_errorToken.Length)}.", true));
                }
                else
                {
                    var (result, validationMessages) = context.SetBuildVariable(kvp.Key, kvp.Value);
                    // Validation messages from setting the variable are logged as warnings, so a
                    // rejected value does not fail the action here.
                    context.LogMessagesWithErrorsAsWarnings(validationMessages);
                    if (!result)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Warning, $"Failed to store '{kvp.Value}' from the process output to variable '{kvp.Key}'", true));
                    }
                }
            }
        }

        /// <summary>
        /// Iterates the output variable regexes and validates them.
        /// Throws a <see cref="ValidationException"/> if expressions invalid.
        /// </summary>
        protected void ValidateOutputVariableRegexes()
        {
            if (string.IsNullOrWhiteSpace(OutputVariables) || OutputVariables == "[]")
            {
                return;
            }
            var outputVariables = ObjectToJson.FromJson<List<KeyValuePair<string, string>>>(OutputVariables);
            if (outputVariables == null)
            {
                return;
            }

            foreach (var outputPair in outputVariables)
            {
                // check empty or just whitespace. If var name empty, regex will contain no group name.
                if (!string.IsNullOrWhiteSpace(outputPair.Key))
                {
                    if (string.IsNullOrWhiteSpace(outputPair.Value))
                    {
                        // Unlike loading, validation treats a named variable with a blank
                        // expression as an error.
                        throw new ValidationException($"Output variable regular expression for variable '{outputPair.Key}' is blank");
                    }
                    // check regex compiles, will throw an error on validation if not.
                    try
                    {
                        var regexOptions = CaseSensitiveOutputMatch ? RegexOptions.Compiled : RegexOptions.Compiled | RegexOptions.IgnoreCase;
                        new Regex(outputPair.Value, regexOptions);
                    }
                    catch (Exception e)
                    {
                        throw new ValidationException($"Output variable regular expression '{outputPair.Value}' for variable '{outputPair.Key}' is invalid: {e.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Prefix marking a stored value as an error message rather than matched output;
        /// SetOutputVariables strips it by length before logging.
        /// </summary>
        private const string _errorToken = "_ʘʘ_Error_ʘʘ_";
    }
}
