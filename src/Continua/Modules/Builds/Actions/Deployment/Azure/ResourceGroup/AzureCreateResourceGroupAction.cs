/*
 * Defines a premium deployment action that creates an Azure resource group from the user's
 * settings and can copy parts of the result into build variables. GetCommandLine builds a 'group
 * create' argument list from the expanded GroupName, Location or CustomLocation, and Tags, placed
 * after the shared arguments from AzureActionBase. Validate rejects a Default location before base
 * validation runs. When the main command finishes, OnInterpretResult reads the first JSON object
 * in its output, logs selected fields inside a Results group, and stores the ID and location in
 * the chosen variables. HandleProcessOutput keeps the main command's ordinary output at Normal log
 * level away from the base handler.
 */
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.ResourceGroup
{
    /// <summary>
    /// Serialized members are ordered from 10 upward, and the default instance name embeds
    /// GroupName. Property groups are shown in the order Authentication, Settings, Variables,
    /// Options, Environment.
    /// </summary>
    [DataContract]
    [PlugIn("Deployment", "Create Azure Resource Group",
        IsPremium = true, 
        DefaultInstanceName = "Create Azure Resource Group [${GroupName}]", 
        HelpUrlKey = "AzureCreateResourceGroupActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Variables", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class AzureCreateResourceGroupAction : AzureActionBase
    {
        #region Public Properties

        /// <summary>
        /// With validation set to None, the custom regex does the checking: one or more hyphens,
        /// word characters, dots, underscores or parentheses, followed by a final character that is
        /// not a dot. A name therefore needs at least two characters: "my-rg" passes, while "rg."
        /// and "a" fail.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", 
            "Group Name", Order = 10, 
            Expandable = true,
            Validation = PluginValidationType.None,
            CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$",
            CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$",
            IsRequired = true,
            Type = PlugInPropertyType.Text, 
            Description = "Name for the new resource group. [--name]")]
        public string GroupName { get; set; }

        /// <summary>
        /// Starts at Default, which Validate rejects, so the user must choose a region or Custom.
        /// The choices come from the enum's members.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings",
            "Location", Order = 11, IsRequired = true,
            Type = PlugInPropertyType.Selection,
            Default = "Default",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Select a global region for the new resource group. [--location]")]
        public AzureLocation Location { get; set; }

        /// <summary>
        /// Visible only when Location is Custom. Its expanded text replaces the enum name as the
        /// location argument.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings", 
            "Custom Location", Order = 12, 
            Expandable = true,
            Validation = PluginValidationType.Required,
            IsRequired = true,
            Type = PlugInPropertyType.Text)]
        [VisibilityRule("Location", PlugInRuleOperator.EqualTo, "Custom")]
        public string CustomLocation { get; set; }

        /// <summary>
        /// GetCommandLine splits this value on runs of whitespace, so each key[=value] pair becomes
        /// a separate argument.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Settings", 
            "Tags", Order = 13, Group = "Settings",
            Type = PlugInPropertyType.Text,
            Description = "Space-separated tags in 'key[=value]' format. [--tags]")]
        public string Tags { get; set; }

        /// <summary>
        /// Holds the name of a build variable, not a value. After a successful run that variable
        /// receives the "location" field of the returned JSON.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Variables", 
            "Location", Order = 14, 
            Group = "Variables", Expandable = true,
            Type = PlugInPropertyType.Selection, 
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the location of the new resource group.")]
        public string LocationVariable { get; set; }

        /// <summary>
        /// Names the variable that receives the "id" field of the returned JSON.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Variables", 
            "Resource ID", Order = 15, 
            Group = "Variables", Expandable = true,
            Type = PlugInPropertyType.Selection, 
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the resource ID of the new resource group.")]
        public string ResourceIDVariable { get; set; }

        #endregion Public Properties

        #region Protected Methods

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // Derived classes define the action-specific method
            var arguments = new ProcessArguments();
            // The command path "group create" must lead the list, ahead of the options that
            // AppendCommonArgs adds.
            arguments.Add("group");
            arguments.Add("create");

            // Add the common arguments
            AppendCommonArgs(arguments, context);

            // Add the Group Name argument
            var groupName = context.ExpandSafeString(GroupName, "Group Name");
            // A name that expands to empty or whitespace adds no --name at all. Otherwise the
            // trimmed value is added with QuoteType.QuoteString.
            if (!string.IsNullOrWhiteSpace(groupName))
            {
                arguments.AddWithValue("--name", groupName.Trim(), QuoteType.QuoteString);
            }

            // Add the Location argument, or its associated custom value.
            if (Location != AzureLocation.Default)
            {
                // Custom uses the expanded CustomLocation text. Any other non-Default member
                // passes its own enum name, so member names double as the region strings sent on
                // the command line.
                var locationValue = Location == AzureLocation.Custom ? 
                    context.ExpandSafeString(CustomLocation, "Custom Location") : 
                    System.Enum.GetName(typeof(AzureLocation), Location);

                // A blank custom location leaves --location out entirely.
                if (!string.IsNullOrWhiteSpace(locationValue))
                {
                    arguments.AddWithValue("--location", locationValue.Trim(), QuoteType.QuoteString);
                }
            }

            // Add the Tags argument
            var tags = context.ExpandSafeString(Tags, "Tags");
            if (!string.IsNullOrWhiteSpace(tags))
            {
                // For example, "env=prod   team=ops" is trimmed and split into "env=prod" and
                // "team=ops", which yields the three separate unquoted arguments --tags env=prod
                // team=ops.
                arguments.Add("--tags");
                foreach (var tag in Regex.Split(tags.Trim(), "\\s+"))
                    arguments.Add(tag);
            }
            
            
            return arguments;
        }

        protected override bool OnInterpretResult(IBuildSteppingContext context,
            string commandName,
            int exitCode,
            string consoleOutput)
        {
            var result = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
            // A failed base interpretation is returned unchanged. Only the command named "main"
            // has its output parsed; other commands keep the base result.
            if (!result || commandName != "main") return result;
            
            try
            {
                // When no JSON object is found, the action fails before any Results group is
                // logged.
                var outputJson = consoleOutput.ExtractFirstJsonObject();
                if (outputJson == null) return false;

                // Each extraction below logs its label inside this group. Only the id and location
                // return values are kept for variables.
                context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));
                var id               = ExtractAndOutputJsonValue(context, outputJson, "Resource ID", "id");
                var location         = ExtractAndOutputJsonValue(context, outputJson, "Location", "location");
                ExtractAndOutputJsonValue(context, outputJson, "Managed By", "managedBy");
                ExtractAndOutputJsonValue(context, outputJson, "Name", "name");
                ExtractAndOutputJsonValue(context, outputJson, "Properties", "properties");
                ExtractAndOutputJsonValue(context, outputJson, "Tags", "tags");
                ExtractAndOutputJsonValue(context, outputJson, "Type", "type");
                ExtractAndOutputJsonValue(context, outputJson, "Source Path", "src_path");
                ExtractAndOutputJsonValue(context, outputJson, "Version Detected", "version_detected");
                ExtractAndOutputJsonValue(context, outputJson, "Version Created", "version_to_create");

                context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));
                // Variables are set only after the group has been closed, using the variable names
                // chosen under Variables.
                SetVariableValue(context, ResourceIDVariable, id);
                SetVariableValue(context, LocationVariable, location);
            }
            catch (Newtonsoft.Json.JsonReaderException excep)
            {
                // Only JSON reader errors are caught here. They are logged as an error and turn
                // the step into a failure.
                context.SendLogMessage(new Message(MessageStatusType.Error,
                    $"An exception occurred while parsing json in result: {excep.Message}"));
                return false;
            }

            return true;
        }

        protected override string HandleProcessOutput(IBuildSteppingContext context,
            string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            // Error-stream output, warnings, any log level other than Normal, and commands other
            // than main all go to the base handler. Only plain output from main at Normal level is
            // held back by returning null.
            if (isErrorStream || isWarning || LogLevel != AzureLogLevel.Normal || commandName != "main")
                return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);

            return null;
        }

        public override bool Validate(IExpansionContext context)
        {
            // This runs before base.Validate, so a Default location throws and the base checks
            // never run.
            if(Location == AzureLocation.Default) {
                throw new ValidationException("A Location must specified.");
            }

            return base.Validate(context);
        }

        #endregion Protected Methods
    }
}
