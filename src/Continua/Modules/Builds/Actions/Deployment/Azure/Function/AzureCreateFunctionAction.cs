/*
 * Builds an Azure CLI functionapp create command from the configured settings, then reads the JSON
 * that the command prints to log the new function app's details and copy selected values into
 * build variables. Validate runs on the raw, unexpanded settings and rejects a setup with neither
 * a plan nor a consumption plan location. GetCommandLine expands each text setting and turns it
 * into a trimmed flag only when it is not blank. It skips enum settings left at their Default or
 * None member. After the run, HandleProcessOutput holds back ordinary output of the main command
 * at Normal log level, and OnInterpretResult parses the console output it is given.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Newtonsoft.Json;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Function
{
    /// <summary>
    /// Registers the action as a premium Deployment plugin whose default instance name embeds
    /// ${FunctionName}. The group order attributes number the property groups from Authentication
    /// (1) to Environment (7). The Location category text states the same either-or rule that
    /// Validate enforces.
    /// </summary>
    [PlugIn("Deployment", "Create Azure Function", IsPremium = true, DefaultInstanceName = "Create Azure Function [${FunctionName}]",
        HelpUrlKey = "AzureCreateFunctionActionnHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Platform", 3)]
    [PlugInGroupOrder("App Insights", 4)]
    [PlugInGroupOrder("Variables", 5)]
    [PlugInGroupOrder("Options", 6)]
    [PlugInGroupOrder("Environment", 7)]
    [PlugInCategoryDescription("Location", "You must specify either a Plan or Consumption Plan Location for the function app")]
    [System.Runtime.Serialization.DataContract]
    public class AzureCreateFunctionAction : AzureActionBase
    {

        public AzureCreateFunctionAction()
        {

        }

        #region Configuration
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "Function Name", Order = 10, Type = PlugInPropertyType.Text,Expandable = true, IsRequired = true,
            Description = "Name for the new function app. [--name]", Validation = PluginValidationType.None)]
        public string FunctionName { get; set; }

        /// <summary>
        /// The pattern needs one or more hyphens, word characters, dots, underscores or parentheses
        /// followed by a final character that is not a dot, so at least two characters are
        /// required: "my-rg" passes, while "rg." and "a" fail.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "Resource Group", Order = 11, Type = PlugInPropertyType.Text,Expandable = true, IsRequired = true,
            Description = "Name of the resource group to create the new function app under. [--resource-group]",
            Validation = PluginValidationType.None, CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$",
            CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$")]
        public string ResourceGroup { get; set; }

        /// <summary>
        /// Only lowercase letters and digits are accepted, so "mystore01" passes while "MyStore" or
        /// "my-store" is rejected.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings", "Storage Account", Order = 12, Type = PlugInPropertyType.Text,Expandable = true, IsRequired = true,
            Description = "Name of the storage account to create the new function app under. [--storage-account]",
            Validation = PluginValidationType.None, CustomValidationRegex = "^[a-z\\d]+$",
            CustomValidationMessage = " can only contain lowercase alphanumeric characters without spaces.")]
        public string StorageAccount { get; set; }

        /// <summary>
        /// The pattern uses "*", so an empty value passes here. Whether it may stay empty depends
        /// on ConsumptionPlanLocation, which Validate checks.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Location", "Plan", Order = 13, Type = PlugInPropertyType.Text, Group = "Settings", Expandable = true,
            Description = "Name or ID of app service plan to create the new function app under. [--plan]", Validation = PluginValidationType.None,
            CustomValidationRegex = "^[^<>?\\s]*$",
            CustomValidationMessage = " cannot contain space, >, < or ?.")]
        public string Plan { get; set; }

        /// <summary>
        /// None means no location flag is sent. Custom means the text in
        /// CustomConsumptionPlanLocation is used instead of an enum member name.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Location", "Consumption Plan Location", Order = 14, Type = PlugInPropertyType.Selection, Group = "Settings",
            Default = "None", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Geographic location where function app will be hosted. [--consumption-plan-location]")]
        public AzureConsumptionPlanLocation ConsumptionPlanLocation { get; set; }

        /// <summary>
        /// This field is shown only when ConsumptionPlanLocation is Custom, and both GetCommandLine
        /// and Validate read it only in that case.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Location", "Custom Consumption Plan Location", Order = 15, Type = PlugInPropertyType.Text, Group = "Settings", Expandable = true)]
        [VisibilityRule("ConsumptionPlanLocation", PlugInRuleOperator.EqualTo, "Custom")]
        public string CustomConsumptionPlanLocation { get; set; }

        [DataMember(Order = 16)]
        [PlugInProperty("Settings", "Project Name", Order = 16, Type = PlugInPropertyType.Text, Group = "App Insights", Expandable = true,
            Description = "Name of an existing App Insights project to be added to the function app. Must be in the same resource group.<br/>[--app-insights]")]
        public string AppInsights { get; set; }

        [DataMember(Order = 17)]
        [PlugInProperty("Settings", "Instrumentation Key", Order = 17, Type = PlugInPropertyType.Text, Group = "App Insights", Expandable = true,
            Description = "Instrumentation key of App Insights to be added. [--app-insights-key]")]
        public string AppInsightsKey { get; set; }

        /// <summary>
        /// Default sends no --runtime flag. Any other member is sent as its enum name exactly as
        /// declared, without expansion or quoting.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("Platform", "Runtime", Order = 18, Type = PlugInPropertyType.Selection, Group = "Platform",
            Default = "Default", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "The function's runtime stack. [--runtime]")]
        public AzureFunctionRuntime Runtime { get; set; }

        [DataMember(Order = 19)]
        [PlugInProperty("Platform", "Container Image Name", Order = 19, Type = PlugInPropertyType.Text, Group = "Platform", Expandable = true,
            Description = "Linux only. Container image name from Docker Hub, e.g. publisher/image-name:tag.<br/>[--deployment-container-image-name]",
            Validation = PluginValidationType.None)]
        public string ContainerImageName { get; set; }

        /// <summary>
        /// As with Runtime, Default sends no flag, and any other member is passed by its enum name.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Platform", "OS Type", Order = 20, Type = PlugInPropertyType.Selection, Group = "Platform", Default = "Default",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "The type of OS that the function app will run under. [--os-type]")]
        public AzureOSType OSType { get; set; }

        /// <summary>
        /// GetCommandLine passes this value unquoted so that the space-separated tags stay
        /// separate.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Settings", "Tags", Order = 21, Type = PlugInPropertyType.Text, Group = "Settings", Expandable = true,
            Description = "Space-separated tags in 'key[=value]' format. [--tags]")]
        public string Tags { get; set; }

        #endregion

        #region Variables
        /// <summary>
        /// Each Variables property holds the name of a build variable, not a value.
        /// OnInterpretResult writes the matching field from the command's JSON output into the
        /// variable named here.
        /// </summary>
        [DataMember(Order = 30)]
        [PlugInProperty("Variables", "Location", Group = "Variables", Order = 31, Type = PlugInPropertyType.Selection, Expandable = true,
            ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the location of the new function app.")]
        public string LocationVariable { get; set; }

        [DataMember(Order = 32)]
        [PlugInProperty("Variables", "Resource Group", Group = "Variables", Order = 32, Type = PlugInPropertyType.Selection, Expandable = true,
            ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the resource group of the new function app.")]
        public string ResourceGroupVariable { get; set; }

        [DataMember(Order = 33)]
        [PlugInProperty("Variables", "Host Name", Group = "Variables", Order = 33, Type = PlugInPropertyType.Selection, Expandable = true,
            ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the host name of the new function app.")]
        public string HostNameVariable { get; set; }

        [DataMember(Order = 34)]
        [PlugInProperty("Variables", "Function App ID", Group = "Variables", Order = 34, Type = PlugInPropertyType.Selection, Expandable = true,
            ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the ID of the new function app.")]
        public string IdVariable { get; set; }

        [DataMember(Order = 35)]
        [PlugInProperty("Variables", "Outgoing IP Addresses", Group = "Variables", Order = 35, Type = PlugInPropertyType.Selection, Expandable = true,
            ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the outgoing name of the new function app.")]
        public string IpAdressesVariable { get; set; }

        [DataMember(Order = 36)]
        [PlugInProperty("Variables", "Repository Site Name", Group = "Variables", Order = 36, Type = PlugInPropertyType.Selection, Expandable = true,
            ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Description = "Select the name of the build variable to set with the repository site name of the new function app.")]
        public string RepositorySiteNameVariable { get; set; }
        #endregion

        #region Execution
        /// <summary>
        /// Produces the argument list for this action. The list always starts with the two command
        /// words and the common arguments. Every optional setting then follows the same steps:
        /// expand it, skip it if blank, trim it, and add it with its flag.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();
            arguments.Add("functionapp");
            arguments.Add("create");

            // Shared arguments from the base class come after the command words and before the
            // action-specific flags.
            AppendCommonArgs(arguments, context);

            // For example, a Function Name of "  myfunc  " is trimmed and added as --name with the
            // value myfunc, single-quoted. A name that is blank after expansion adds no --name
            // flag at all.
            string functionName = context.ExpandSafeString(FunctionName, "Function Name");
            if (!string.IsNullOrWhiteSpace(functionName))
            {
                arguments.AddWithValue("--name", functionName.Trim(), QuoteType.Single);
            }
            string resourceGroup = context.ExpandSafeString(ResourceGroup, "Resource Group");
            if (!string.IsNullOrWhiteSpace(resourceGroup))
            {
                arguments.AddWithValue("--resource-group", resourceGroup.Trim(), QuoteType.Single);
            }
            string storageAccount = context.ExpandSafeString(StorageAccount, "Storage Account");
            if (!string.IsNullOrWhiteSpace(storageAccount))
            {
                arguments.AddWithValue("--storage-account", storageAccount.Trim(), QuoteType.Single);
            }
            string appInsights = context.ExpandSafeString(AppInsights, "App Insights");
            if (!string.IsNullOrWhiteSpace(appInsights))
            {
                arguments.AddWithValue("--app-insights", appInsights.Trim(), QuoteType.Single);
            }
            string appInsightsKey = context.ExpandSafeString(AppInsightsKey, "App Insights Key");
            if (!string.IsNullOrWhiteSpace(appInsightsKey))
            {
                arguments.AddWithValue("--app-insights-key", appInsightsKey.Trim(), QuoteType.Single);
            }
            string containerImageName = context.ExpandSafeString(ContainerImageName, "Container Image Name");
            if (!string.IsNullOrWhiteSpace(containerImageName))
            {
                arguments.AddWithValue("--deployment-container-image-name", containerImageName.Trim(), QuoteType.Single);
            }
            // A non-Default runtime is added without a quote type, since an enum member name
            // contains no spaces.
            if (Runtime != AzureFunctionRuntime.Default)
            {
                arguments.AddWithValue("--runtime", Enum.GetName(typeof(AzureFunctionRuntime), Runtime));
            }
            if (ConsumptionPlanLocation != AzureConsumptionPlanLocation.None)
            {
                // Picks the location source. For example, an enum member is sent by its own name.
                // With Custom, a custom text of " westus2 " is expanded and then trimmed to
                // westus2 below.
                var location = ConsumptionPlanLocation == AzureConsumptionPlanLocation.Custom
                    ? context.ExpandSafeString(CustomConsumptionPlanLocation, "Custom Consumption Plan Location")
                    : Enum.GetName(typeof(AzureConsumptionPlanLocation), ConsumptionPlanLocation);
               // A Custom selection whose text expands to blank adds no location flag, even though
               // Validate has already passed on the raw text.
               if (!string.IsNullOrWhiteSpace(location))
               {
                   arguments.AddWithValue("--consumption-plan-location", location.Trim(), QuoteType.Single);
               }
            }
            if (OSType != AzureOSType.Default)
            {
                arguments.AddWithValue("--os-type", Enum.GetName(typeof(AzureOSType), OSType));
            }
            // Plan is added independently of the location, so when both are set both flags are
            // sent. Validate only requires that at least one is set.
            string plan = context.ExpandSafeString(Plan, "Plan");
            if (!string.IsNullOrWhiteSpace(plan))
            {
                arguments.AddWithValue("--plan", plan.Trim(), QuoteType.Single);
            }
            string tags = context.ExpandSafeString(Tags, "Tags");
            if (!string.IsNullOrWhiteSpace(tags))
            {
                // QuoteType.None is used here. For example, "env=dev team=ops" is not wrapped as
                // one quoted value, so each tag reaches the command as its own word.
                arguments.AddWithValue("--tags", tags.Trim(), QuoteType.None);
            }

            return arguments;
        }

        /// <summary>
        /// Enforces the Plan-or-location rule by throwing a ValidationException instead of
        /// returning false. It then defers to the base validation. The check uses the raw property
        /// values, so a Custom location holding only a variable reference passes here even if it
        /// later expands to blank.
        /// </summary>
        public override bool Validate(Continua.Stepping.Common.IExpansionContext context)
        {
            if(string.IsNullOrWhiteSpace(Plan))
            {
                // Because && binds tighter than ||, this fails when the location is None, or when
                // it is Custom with blank custom text. For example, a blank Plan with Custom and
                // "westus2" passes. A blank Plan with Custom and an empty text throws.
                if(ConsumptionPlanLocation == AzureConsumptionPlanLocation.None ||
                    ConsumptionPlanLocation == AzureConsumptionPlanLocation.Custom && string.IsNullOrWhiteSpace(CustomConsumptionPlanLocation))
                {
                    throw new ValidationException("You must provide either a Plan or Consumption Plan Location.");
                }
            }
            // The base validation is reached only when the Plan-or-location rule holds.
            return base.Validate(context);
        }

        /// <summary>
        /// Starts from the base class's pass or fail verdict. For the main command only, it goes on
        /// to read the first JSON object in the output, logs its fields in a "Results" group, and
        /// fills the selected build variables.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
        {
            bool passed = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
            // A failed run, or any command other than "main", keeps the base verdict unchanged and
            // skips parsing.
            if(!passed || commandName != "main")
            {
                return passed;
            }
            try
            {
                var jsonObject = consoleOutput.ExtractFirstJsonObject();
                // If the output contains no JSON object, the step fails without logging any
                // results and without setting any variables.
                if (jsonObject == null)
                {
                    return false;
                }

                // The Begin and End group messages bracket the field lines below, so they appear
                // together under "Results".
                context.SendLogMessage(new Continua.Stepping.Common.MessageGroup(Continua.Stepping.Common.MessageGroupType.Begin, Continua.Stepping.Common.MessageStatusType.Information, "Results"));

                // Each call pairs a display label with a JSON key. Six of the returned values are
                // kept for the variable assignments after the group closes.
                ExtractAndOutputJsonValue(context, jsonObject, "Availability State", "availabilityState");
                var defaultHostName = ExtractAndOutputJsonValue(context, jsonObject, "Default HostName", "defaultHostName");
                ExtractAndOutputJsonValue(context, jsonObject, "Enabled", "enabled");
                ExtractAndOutputJsonValue(context, jsonObject, "FTP Publishing Url", "ftpPublishingUrl");
                ExtractAndOutputJsonValue(context, jsonObject, "HTTPS Only", "httpsOnly");
                ExtractAndOutputJsonValue(context, jsonObject, "IS HyperV", "hyperV");
                var id = ExtractAndOutputJsonValue(context, jsonObject, "Function App ID", "id");
                ExtractAndOutputJsonValue(context, jsonObject, "Kind", "kind");
                ExtractAndOutputJsonValue(context, jsonObject, "Last Modified Time (UTC)", "lastModifiedTimeUtc");
                var location = ExtractAndOutputJsonValue(context, jsonObject, "Location", "location");
                ExtractAndOutputJsonValue(context, jsonObject, "Maximum No. of Workers", "maxNumberOfWorkers");
                ExtractAndOutputJsonValue(context, jsonObject, "Web App Name", "name");
                var ipaddress = ExtractAndOutputJsonValue(context, jsonObject, "Outbound IP Addresses", "outboundIpAddresses");
                var repositorySiteName = ExtractAndOutputJsonValue(context, jsonObject, "Repository Site Name", "repositorySiteName");
                var resourceGroup = ExtractAndOutputJsonValue(context, jsonObject, "Resource Group", "resourcegroup");
                ExtractAndOutputJsonValue(context, jsonObject, "Server Farm ID", "serverFarmId");
                ExtractAndOutputJsonValue(context, jsonObject, "State", "state");
                ExtractAndOutputJsonValue(context, jsonObject, "Tags", "tags");
                ExtractAndOutputJsonValue(context, jsonObject, "Type", "type");

                context.SendLogMessage(new Continua.Stepping.Common.MessageGroup(Continua.Stepping.Common.MessageGroupType.End, Continua.Stepping.Common.MessageStatusType.Information, "Results"));

                // Variables are set only after every field has been read and the Results group has
                // ended.
                SetVariableValue(context, HostNameVariable, defaultHostName);
                SetVariableValue(context, LocationVariable, location);
                SetVariableValue(context, ResourceGroupVariable, resourceGroup);
                SetVariableValue(context, IdVariable, id);
                SetVariableValue(context, IpAdressesVariable, ipaddress);
                SetVariableValue(context, RepositorySiteNameVariable, repositorySiteName);
            }
            catch(JsonReaderException jsonReaderException)
            {
                // A JsonReaderException raised while reading the output is logged as an error and
                // fails the step rather than propagating.
                context.SendLogMessage(new Continua.Stepping.Common.Message(Continua.Stepping.Common.MessageStatusType.Error,
                    "An exception occurred while parsing json in result: " + jsonReaderException.Message, true));
                return false;
            }
            // Reached only when the JSON object was found and read without a JsonReaderException.
            return true;
        }

        /// <summary>
        /// Filters raw process output before the base class sees it.
        /// </summary>
        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            // At Normal log level, ordinary standard-output lines of the main command return null
            // without calling the base handler, because OnInterpretResult logs the parsed fields
            // instead. Error-stream lines, warnings, other commands and other log levels still go
            // to the base handler.
            if(!isErrorStream && !isWarning  && LogLevel == AzureLogLevel.Normal && commandName == "main")
            {
                return null;
            }
            return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
        }

        #endregion
    }
}
