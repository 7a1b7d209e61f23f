using System;
using System.IO;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.WebApp
{
    /// <summary>
    /// Represents an action that creates an Azure Web App.
    /// </summary>
    [PlugIn("Deployment", "Create Azure Web App", DefaultInstanceName = "Create Azure Web App [${WebAppName}]", IsPremium = true, HelpUrlKey = "AzureCreateWebAppActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Container", 3)]
    [PlugInGroupOrder("Variables", 4)]
    [PlugInGroupOrder("Options", 5)]
    [PlugInGroupOrder("Environment", 6)]
    [DataContract]
    public class AzureCreateWebAppAction : AzureActionBase
    {
        /// <summary>
        /// Gets or sets the web app name.
        /// </summary>
        [PlugInProperty("Settings", "Web App Name", Order = 10, Validation = PluginValidationType.None, Expandable = true, IsRequired = true, Type = PlugInPropertyType.Text, Description = "Name for the new web app. [--name]")]
        [DataMember(Order = 10)]
        public string WebAppName { get; set; }

        /// <summary>
        /// Gets or sets the name or ID of app service plan to create the web app under.
        /// </summary>
        [PlugInProperty("Settings", "Plan", Order = 11, Validation = PluginValidationType.None, CustomValidationRegex = "^[^<>?\\s]*$", CustomValidationMessage = " cannot contain space, >, < or ?.", Expandable = true, IsRequired = true, Type = PlugInPropertyType.Text, Description = "Name or ID of app service plan to create the new web app under. [--plan]")]
        [DataMember(Order = 11)]
        public string Plan { get; set; }

        /// <summary>
        /// Gets or sets the resource group to create the new web app under.
        /// </summary>
        [PlugInProperty("Settings", "Resource Group", Order = 12, Expandable = true, IsRequired = true, Validation = PluginValidationType.None, CustomValidationRegex = @"^[-\w\._\(\)]+[^\.]$", CustomValidationMessage = @" names in Azure must conform to the regular expression: ^[-\w\._\(\)]+[^\.]$", Type = PlugInPropertyType.Text, Description = "Name of the resource group to create the new web app under. [--resource-group]")]
        [DataMember(Order = 12)]
        public string ResourceGroup { get; set; }

        /// <summary>
        /// Gets or sets the web runtime.
        /// </summary>
        [PlugInProperty("Settings", "Runtime", Order = 13, Group = "Settings", Type = PlugInPropertyType.Selection, Default = "Default", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Canonicalised web runtime in the format Framework|Version. [--runtime]")]
        [DataMember(Order = 13)]
        public AzureWebRuntime Runtime { get; set; }

        /// <summary>
        /// Gets or sets the custom runtime string.
        /// </summary>
        [PlugInProperty("Settings", "Custom Runtime", Order = 14, Group = "Settings", Validation = PluginValidationType.None, Expandable = true, Type = PlugInPropertyType.Text)]
        [VisibilityRule("Runtime", PlugInRuleOperator.EqualTo, "Custom")]
        [DataMember(Order = 14)]
        public string CustomRuntime { get; set; }

        /// <summary>
        /// Gets or sets the container image name for the web app.
        /// </summary>
        [PlugInProperty("Settings", "Container Image Name", Order = 15, Group = "Container", Validation = PluginValidationType.None, Expandable = true, Type = PlugInPropertyType.Text, Description = "Linux only. Container image name from Docker Hub, e.g. publisher/image-name:tag.<br/>[--deployment-container-image-name]")]
        [DataMember(Order = 15)]
        public string ContainerImageName { get; set; }

        /// <summary>
        /// Gets or sets the multi-container configuration file path.
        /// </summary>
        [PlugInProperty("Settings", "Multi-container Configuration File", Order = 16, Group = "Container", Expandable = true, Type = PlugInPropertyType.Text, Description = "Linux only. Path to configuration file for multi-container apps. (local or remote). [--multicontainer-config-file]", PlaceHolderText = "docker-compose.yml")]
        [DataMember(Order = 16)]
        public string MultiContainerConfigFile { get; set; }

        /// <summary>
        /// Gets or sets the multi-container configuration type.
        /// </summary>
        [PlugInProperty("Settings", "Multi-container Configuration Type", Order = 17, Group = "Container", Type = PlugInPropertyType.Selection, Default = "None", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Linux only. Container configuration type. [--multicontainer-config-type]")]
        [DataMember(Order = 17)]
        public AzureLinuxContainerType MultiContainerConfigType { get; set; }

        /// <summary>
        /// Gets or sets the name of the web apps startup file.
        /// </summary>
        [PlugInProperty("Settings", "Startup File", Order = 18, Group = "Settings", Validation = PluginValidationType.None, Expandable = true, Type = PlugInPropertyType.Text, Description = "Linux only. The web apps startup file. [--startup-file]")]
        [DataMember(Order = 18)]
        public string StartupFile { get; set; }

        /// <summary>
        /// Gets or sets a space delimited list of tags.
        /// </summary>
        [PlugInProperty("Settings", "Tags", Order = 19, Group = "Settings", Expandable = true, Type = PlugInPropertyType.Text, Description = "Space-separated tags in 'key[=value]' format. [--tags]")]
        [DataMember(Order = 19)]
        public string Tags { get; set; }

        /// <summary>
        /// Builds the process arguments for the build.
        /// </summary>
        /// <param name="context">The context in which the action is executing.</param>
        /// <returns>Returns the process arguments.</returns>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // Create process arguments
            ProcessArguments args = new ProcessArguments();

            // Start argument building
            args.Add("webapp");

            // Add the build action
            args.Add("create");

            // Add all the other common args
            AppendCommonArgs(args, context);

            // Add the web app name
            string webAppName = context.ExpandSafeString(WebAppName, "Web App Name");
            // Each optional field follows one rule: expand, skip when blank, trim, then add as a
            // flag.
            if (!string.IsNullOrWhiteSpace(webAppName))
                args.AddWithValue("--name", webAppName.Trim());

            // Add the plan
            string plan = context.ExpandSafeString(Plan, "Plan");
            // Plan is required in the UI, but a value that expands to blank is still left off
            // rather than sent empty.
            if (!string.IsNullOrWhiteSpace(plan))
                args.AddWithValue("--plan", plan.Trim());

            // Add the resource group
            string resourceGroup = context.ExpandSafeString(ResourceGroup, "Resource Group");
            // The resource group is trimmed after expansion, so padding from a variable never
            // reaches the tool.
            if (!string.IsNullOrWhiteSpace(resourceGroup))
                args.AddWithValue("--resource-group", resourceGroup.Trim());

            // Add the runtime
            if (Runtime != AzureWebRuntime.Default)
            {
                // Get the runtime value
                string runtime = Runtime == AzureWebRuntime.Custom ? context.ExpandSafeString(CustomRuntime, "Custom Runtime") : Enum.GetName(typeof(AzureWebRuntime), Runtime);

                // Add if available
                if (!string.IsNullOrWhiteSpace(runtime))
                    args.AddWithValue("--runtime", runtime.Trim());
            }

            // Add deployment container image name
            string deploymentContainerImageName = context.ExpandSafeString(ContainerImageName, "Container Image Name");
            // Container settings are passed through whatever the runtime is; pairing them
            // correctly is left to the tool.
            if (!string.IsNullOrWhiteSpace(deploymentContainerImageName))
                args.AddWithValue("--deployment-container-image-name", deploymentContainerImageName.Trim());

            // Add multi-container configuration file
            string multiContainerConfigFile = context.ExpandSafeString(MultiContainerConfigFile, "Multi-Container Configuration File");
            // The config file path is validated in Validate but expanded only here, at run time.
            if (!string.IsNullOrWhiteSpace(multiContainerConfigFile))
                args.AddWithValue("--multicontainer-config-file", multiContainerConfigFile.Trim());

            // Add multi-container configuration type
            if (MultiContainerConfigType != AzureLinuxContainerType.None)
            {
                // Get the container type value
                string containerType = Enum.GetName(typeof(AzureLinuxContainerType), MultiContainerConfigType);

                // Add the value
                args.AddWithValue("--multicontainer-config-type", containerType, QuoteType.None);
            }

            // Add startup file
            string startupFile = context.ExpandSafeString(StartupFile, "Startup File");
            // The startup file goes through the same path-field check in Validate before it is
            // expanded here.
            if (!string.IsNullOrWhiteSpace(startupFile))
                args.AddWithValue("--startup-file", startupFile.Trim());

            // Add tags
            string tags = context.ExpandSafeString(Tags, "Tags");
            // Tags are passed as one quoted value; splitting on spaces is left to the tool.
            if (!string.IsNullOrWhiteSpace(tags))
                args.AddWithValue("--tags", tags.Trim());

            // The order is verb, common arguments, then settings, container and tag flags.
            return args;
        }

        /// <summary>
        /// Reads and expands plugin fields (generally on the UI thread) to be used in Execute.
        /// </summary>
        /// <param name="context">The context in which the plugin is validating.</param>
        /// <returns>Returns whether the plugin was validated successfully.</returns>
        public override bool Validate(IExpansionContext context)
        {
            // Validate path field
            if (!string.IsNullOrWhiteSpace(StartupFile))
                ExpressionUtils.ValidateExpressionPathField(StartupFile, "Startup File");

            // Validate path field
            if (!string.IsNullOrWhiteSpace(MultiContainerConfigFile))
                ExpressionUtils.ValidateExpressionPathField(MultiContainerConfigFile, "Multi-container Configuration File");

            // Call the base validation
            return base.Validate(context);
        }

        /// <summary>
        /// Gets or sets the location variable.
        /// </summary>
        [PlugInProperty("Variables", "Location", Group = "Variables", Order = 20, Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the location of the new web app.")]
        [DataMember(Order = 20)]
        public string LocationVariable { get; set; }

        /// <summary>
        /// Gets or sets the resource group variable.
        /// </summary>
        [PlugInProperty("Variables", "Resource Group", Group = "Variables", Order = 21, Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the resource group of the new web app.")]
        [DataMember(Order = 21)]
        public string ResourceGroupVariable { get; set; }

        /// <summary>
        /// Gets or sets the host name variable.
        /// </summary>
        [PlugInProperty("Variables", "Host Name", Group = "Variables", Order = 22, Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the host name of the new web app.")]
        [DataMember(Order = 22)]
        public string HostNameVariable { get; set; }

        /// <summary>
        /// Gets or sets the id variable.
        /// </summary>
        [PlugInProperty("Variables", "Web App ID", Group = "Variables", Order = 23, Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the ID of the new web app.")]
        [DataMember(Order = 23)]
        public string IdVariable { get; set; }

        /// <summary>
        /// Gets or sets the outgoing IP address variable.
        /// </summary>
        [PlugInProperty("Variables", "Outgoing IP Addresses", Group = "Variables", Order = 24, Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the outgoing name of the new web app.")]
        [DataMember(Order = 24)]
        public string IpAdressesVariable { get; set; }

        /// <summary>
        /// Gets or sets the repository variable.
        /// </summary>
        [PlugInProperty("Variables", "Repository Site Name", Group = "Variables", Order = 25, Expandable = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the repository site name of the new web app.")]
        [DataMember(Order = 25)]
        public string RepositorySiteNameVariable { get; set; }

        /// <summary>
        /// Interprets the command result.
        /// </summary>
        /// <param name="context">The context in which the action is executing.</param>
        /// <param name="commandName">The name of the command.</param>
        /// <param name="exitCode">The process exit code.</param>
        /// <param name="consoleOutput">The console output.</param>
        /// <returns>Returns whether the command was successful.</returns>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
        {
            // Execute base processing
            bool result = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);

            // Check for failure or not interested
            if (!result || commandName != "main")
                return result;

            // Write out the results
            try
            {
                // Get the json object
                JObject jResult = consoleOutput.ExtractFirstJsonObject();

                // Success from the base result still becomes failure when the output holds no JSON
                // object, since there is nothing to report or store.
                if (jResult == null)
                    return false;

                // Write out the results
                context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));

                // Each call logs one field inside the "Results" group; only some return values are
                // kept for variables below.
                ExtractAndOutputJsonValue(context, jResult, "Availability State", "availabilityState");
                // The host name is kept because HostNameVariable is filled from it.
                string webAppHostName = ExtractAndOutputJsonValue(context, jResult, "Default HostName", "defaultHostName");
                ExtractAndOutputJsonValue(context, jResult, "Enabled", "enabled");
                ExtractAndOutputJsonValue(context, jResult, "FTP Publishing Url", "ftpPublishingUrl");
                ExtractAndOutputJsonValue(context, jResult, "HTTPS Only", "httpsOnly");
                ExtractAndOutputJsonValue(context, jResult, "IS HyperV", "hyperV");
                // The ID is kept for IdVariable and is the value that can later be given to the
                // control action as a resource ID.
                string webAppId = ExtractAndOutputJsonValue(context, jResult, "Web App ID", "id");
                ExtractAndOutputJsonValue(context, jResult, "Kind", "kind");
                ExtractAndOutputJsonValue(context, jResult, "Last Modified Time (UTC)", "lastModifiedTimeUtc");
                // The location is kept for LocationVariable.
                string webAppLocation = ExtractAndOutputJsonValue(context, jResult, "Location", "location");
                ExtractAndOutputJsonValue(context, jResult, "Maximum No. of Workers", "maxNumberOfWorkers");
                ExtractAndOutputJsonValue(context, jResult, "Web App Name", "name");
                // The outbound addresses are stored as one string, exactly as the output gives
                // them.
                string webAppOutboundIpAddresses = ExtractAndOutputJsonValue(context, jResult, "Outbound IP Addresses", "outboundIpAddresses");
                // The repository site name is kept for RepositorySiteNameVariable.
                string webAppRepositorySiteName = ExtractAndOutputJsonValue(context, jResult, "Repository Site Name", "repositorySiteName");
                // The lowercase key "resourcegroup" is the one read here; a differently cased key
                // would not match this string.
                string webAppResourceGroup = ExtractAndOutputJsonValue(context, jResult, "Resource Group", "resourcegroup");
                ExtractAndOutputJsonValue(context, jResult, "Server Farm ID", "serverFarmId");
                ExtractAndOutputJsonValue(context, jResult, "State", "state");
                ExtractAndOutputJsonValue(context, jResult, "Tags", "tags");
                ExtractAndOutputJsonValue(context, jResult, "Type", "type");

                // Closes the group opened above; it is skipped when parsing throws part way
                // through.
                context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));

                // Store the variable results
                SetVariableValue(context, HostNameVariable, webAppHostName);
                // SetVariableValue is called for every output variable, including ones the user
                // left unselected.
                SetVariableValue(context, LocationVariable, webAppLocation);
                SetVariableValue(context, ResourceGroupVariable, webAppResourceGroup);
                SetVariableValue(context, IdVariable, webAppId);
                SetVariableValue(context, IpAdressesVariable, webAppOutboundIpAddresses);
                SetVariableValue(context, RepositorySiteNameVariable, webAppRepositorySiteName);
            }
            catch (JsonReaderException exception)
            {
                // A JSON parse error is logged and fails the step, so later steps never read
                // half-set variables.
                context.SendLogMessage(new Message(MessageStatusType.Error, "An exception occurred while parsing json in result: " + exception.Message, true));
                // Variables set before the exception keep their values; only those after it are
                // skipped.
                return false;
            }

            // Report success
            return result;
        }

        /// <summary>
        /// Handles the process output messages, including stdout and stderr streams.
        /// </summary>
        /// <param name="context">The context in which the action is executing.</param>
        /// <param name="commandName">The name of the command.</param>
        /// <param name="processOutput">The process output.</param>
        /// <param name="isErrorStream">Whether the output came from the error stream.</param>
        /// <param name="isWarning">Whether the output is a warning.</param>
        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            // Check if quiet mode are not standard output
            if (isErrorStream || isWarning || LogLevel != AzureLogLevel.Normal || commandName != "main")
                return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);

            // Send no output
            return null;
        }
    }
}
