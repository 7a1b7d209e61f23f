/*
 * Runs docker inspect on a container, image or other object and can store one selected value from
 * the output in a build variable. GetCommandLine builds the arguments and adds a Go template
 * through --format when that selection mode is chosen. OnInterpretResult then receives the console
 * output and, in JSONPath mode, passes it to ParseJsonResponse to pick out a single value. That
 * value, or the raw output in Go template mode, is written to OutputVariableName. The two
 * warn-only settings decide whether a parsing failure or a failure to set the variable fails the
 * step or only logs a warning.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Docker;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Newtonsoft.Json.Linq;

namespace Continua.Modules.Builds.Actions.Docker
{
    [DataContract]
    [PlugIn("Containers", "Docker Inspect", IsPremium = true, DefaultInstanceName = "Docker Inspect [${DockerImageName}]", HelpUrlKey = nameof(Continua.Modules.Builds.Actions.ActionResources.DockerInspectImageActionHelp), HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Docker Inspect", 1)]
    [PlugInGroupOrder(NameofStrings.Host, 2)]
    [PlugInGroupOrder("Value Selection", 3)]
    [PlugInGroupOrder(NameofStrings.Options, 4)]
    [PlugInGroupOrder(NameofStrings.Environment, 5)]
    public class DockerInspectAction : DockerActionBase
    {
        [DataMember(Order = 101)]
        [PlugInProperty(NameofStrings.Settings, "Object Identifier", Order = 101, IsRequired = true, Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "The ID or name of the object (e.g. container, image, volume, network, node, service, or task) to inspect.")]
        public string Identifier { get; set; }
        /// <summary>
        /// With Any, the --type flag is left off entirely. Any other member is sent as its name in
        /// lower case.
        /// </summary>
        [DataMember(Order = 102)]
        [PlugInProperty(NameofStrings.Settings, "Type", Order = 102, IsRequired = false, Expandable = false,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = nameof(DockerObjectType.Any),
            Description = "The type of object that we are inspecting. If you leave this as 'Any', a container will be inspected in preference to an image with the same name. [--type]")]
        public DockerObjectType ObjectType { get; set; }
        /// <summary>
        /// Decides both whether --format is sent and whether the output is parsed as JSON
        /// afterwards. Only one of the two paths runs per step.
        /// </summary>
        [DataMember(Order = 103)]
        [PlugInProperty(NameofStrings.Settings, "Value Selection Format", Order = 103, Group = "Value Selection", IsRequired = false, Expandable = false,
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Default = nameof(DockerSelectionFormat.GoTemplate))]
        public DockerSelectionFormat SelectionFormat { get; set; }
        /// <summary>
        /// Read only in JsonPath mode. When it is blank, the variable is set to an empty string
        /// rather than to the console output.
        /// </summary>
        [DataMember(Order = 104)]
        [PlugInProperty(NameofStrings.Settings, "JSONPath", Order = 104, Group = "Value Selection", IsRequired = true, Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "Enter a JSONPath query to select a value to output to a variable",
            PlaceHolderText = "")]
        [VisibilityRule(nameof(SelectionFormat), PlugInRuleOperator.EqualTo, nameof(DockerSelectionFormat.JsonPath))]
        public string JsonPath { get; set; }
        /// <summary>
        /// When true, every JSON parsing or query failure logs a warning instead of failing the
        /// step. The variable then receives an empty string.
        /// </summary>
        [DataMember(Order = 105)]
        [PlugInProperty(NameofStrings.Settings, "Ignore errors if JSONPath does not match a node. Log warning only", Order = 105, Group = "Value Selection", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule(nameof(SelectionFormat), PlugInRuleOperator.EqualTo, nameof(DockerSelectionFormat.JsonPath))]
        public bool WarnOnlyIfJsonQueryFails { get; set; }
        /// <summary>
        /// Read only in GoTemplate mode. Docker applies the template, so the console output is
        /// itself the selected value.
        /// </summary>
        [DataMember(Order = 106)]
        [PlugInProperty(NameofStrings.Settings, "Go Template", Order = 106, Group = "Value Selection", IsRequired = true, Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "Enter a Go template to select a value to output to a variable. See <a href=\"https://docs.docker.com/config/formatting/#join\" target=\"_blank\">Format command</a>. [--format]",
            PlaceHolderText = "{{ .NetworkSettings.Networks.nat.IPAddress }}")]
        [VisibilityRule(nameof(SelectionFormat), PlugInRuleOperator.EqualTo, nameof(DockerSelectionFormat.GoTemplate))]
        public string GoTemplate { get; set; }

        /// <summary>
        /// Optional. When it is blank, no variable is set and only the base result check runs.
        /// </summary>
        [DataMember(Order = 107)]
        [PlugInProperty(NameofStrings.Settings, "Output Variable",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Group = "Value Selection",
            Order = 107,
            IsRequired = false,
            Description = "Select the name of the build variable to set with the result of the inspection.")]
        public string OutputVariableName { get; set; }

        /// <summary>
        /// Covers only the case where SetBuildVariable reports failure, not JSON errors.
        /// </summary>
        [DataMember(Order = 108)]
        [PlugInProperty("Settings", "Ignore any errors setting variable value. Log warning only", Order = 108, Group = NameofStrings.Options, Type = PlugInPropertyType.Boolean)]
        public bool WarnOnlyIfVariableIfNotSet { get; set; }
        /// <summary>
        /// GetCommandLine adds --size whenever this is true and does not check ObjectType itself.
        /// </summary>
        [DataMember(Order = 109)]
        [PlugInProperty(NameofStrings.Settings, "Include the total size of the files if the type is a container. [--size]", Order = 109, Group = NameofStrings.Options, Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("ObjectType", PlugInRuleOperator.In, "Any,Container")]
        public bool IncludeFileSizeTotals { get; set; }

        /// <summary>
        /// The arguments run in this order: common arguments, the inspect subcommand, options, and
        /// the identifier last.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();
            AppendCommonArgs(arguments, context);
            arguments.Add("inspect");

            if (SelectionFormat == DockerSelectionFormat.GoTemplate)
            {
                string format = context.ExpandSafeString(GoTemplate, "Go Template");
                if (!string.IsNullOrWhiteSpace(format))
                {
                    // Single quotes keep a template such as {{ .State.Status }}, with its braces
                    // and spaces, as one argument.
                    arguments.AddWithValue("--format", format, QuoteType.Single);
                }
            }

            if (IncludeFileSizeTotals)
            {
                arguments.Add("--size");
            }

            if (ObjectType != DockerObjectType.Any)
            {
                // For example, a Container type produces --type container.
                arguments.AddWithValue("--type", EnumUtils.TypeSafeGetName<DockerObjectType>(ObjectType).ToLower());
            }
            string identifier = context.ExpandSafeString(Identifier, "Object Identifier");
            arguments.Add(identifier);

            return arguments;
        }

        /// <summary>
        /// Returning false fails the step. In JSONPath mode the output is first reduced to one
        /// value, which is then written to the variable. Whenever the step has not already failed,
        /// the base class's check of exit code and output decides the result.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
        {
            string result = consoleOutput;
            // ParseJsonResponse returns the warn-only flag on error, so this exits early only when
            // warn-only is off.
            if (SelectionFormat == DockerSelectionFormat.JsonPath)
            {
                if (!ParseJsonResponse(context, consoleOutput, JsonPath, WarnOnlyIfJsonQueryFails, out result))
                {
                    return false;
                }
            }

            // With no output variable chosen, the base result check decides the outcome.
            if (string.IsNullOrWhiteSpace(OutputVariableName))
            {
                return base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
            }

            (bool setVariable, List<Message> messages) = context.SetBuildVariable(OutputVariableName, result);
            context.LogMessagesWithErrorsAsWarnings(messages);
            if (!setVariable)
            {
                string message;
                if (SelectionFormat == DockerSelectionFormat.JsonPath)
                {
                    message = $"Variable '{OutputVariableName}' was NOT set to value returned from JSON Path '{JsonPath}'";
                }
                else
                {
                    message = $"Variable '{OutputVariableName}' was NOT set to the output value'";
                }
                // The severity follows WarnOnlyIfVariableIfNotSet, which matches the return value
                // below.
                context.SendLogMessage(new Message(WarnOnlyIfVariableIfNotSet ? MessageStatusType.Warning : MessageStatusType.Error, message));
                // When the variable was not set and warn-only is off, the step fails; in warn-only
                // mode the base result check still applies.
                return WarnOnlyIfVariableIfNotSet && base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
            }
            return base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
        }

        /// <summary>
        /// Returns true with the selected string in value. On failure it logs the problem and
        /// returns the warn-only flag. Because value starts empty, every early exit leaves an empty
        /// string. The blank test reads the JsonPath property rather than the jsonPath parameter;
        /// the call above passes that same property.
        /// </summary>
        private bool ParseJsonResponse(IBuildSteppingContext context, string consoleOutput, string jsonPath, bool warnOnlyIfJsonQueryFails, out string value)
        {
            value = string.Empty;
            if (string.IsNullOrWhiteSpace(JsonPath))
            {
                return true;
            }

            string message;

            // The severity is chosen once so that every failure below logs at the same level.
            MessageStatusType jsonQueryFails = warnOnlyIfJsonQueryFails ? MessageStatusType.Warning : MessageStatusType.Error;

            // A quick shape check: the output must be wrapped in {} or in [] before it is parsed.
            // Leading or trailing whitespace is trimmed first.
            consoleOutput = consoleOutput.Trim();
            if (!consoleOutput.StartsWith("{") ||
                !consoleOutput.EndsWith("}"))
            {
                // For instance, docker inspect without a template prints a JSON array such as
                // [{...}], which fails the brace test but passes this one.
                if (!consoleOutput.StartsWith("[") ||
                    !consoleOutput.EndsWith("]"))
                {
                    message = "Cannot run JSON Path query on output as it is not JSON.";
                    context.SendLogMessage(new Message(jsonQueryFails, message));
                    return warnOnlyIfJsonQueryFails;
                }
            }

            JToken jToken;
            try
            {
                jToken = JToken.Parse(consoleOutput);
            }
            catch (Exception ex)
            {
                message = $"An error occurred while parsing output as JSON: {ex.Message}";
                context.SendLogMessage(new Message(jsonQueryFails, message));
                return warnOnlyIfJsonQueryFails;
            }

            JToken returnedNode;
            try
            {
                // SelectToken returns null when nothing matches and throws when the path matches
                // several tokens, and both cases are reported below. For example,
                // $[0].State.Status picks one value from the array that docker prints.
                returnedNode = jToken.SelectToken(jsonPath);

                if (returnedNode == null)
                {
                    message = $"No node was found matching for JSON Path '{jsonPath}'.";
                    context.SendLogMessage(new Message(jsonQueryFails, message));
                    return warnOnlyIfJsonQueryFails;
                }
            }
            catch (Exception ex)
            {
                message = $"An error occurred when querying output using JSON Path '{jsonPath}'. Message: {ex.Message}";
                context.SendLogMessage(new Message(jsonQueryFails, message));
                return warnOnlyIfJsonQueryFails;
            }

            try
            {
                // Converting an object or array match to a string throws, so the path has to end
                // on a scalar value.
                value = returnedNode.Value<string>();
            }
            catch (Exception ex)
            {
                message = $"An error occurred while getting the resultant node as a string after querying output using JSON Path '{jsonPath}'. Message: {ex.Message}";
                context.SendLogMessage(new Message(jsonQueryFails, message));
                return warnOnlyIfJsonQueryFails;
            }

            // On success, the selected value is logged at information level.
            message = $"Inspection result is: '{value}'";
            context.SendLogMessage(new Message(MessageStatusType.Information, message));
            return true;
        }
    }
}
