/*
 * Runs a build action that builds and launches a command line starting with the subcommands webapp
 * and up, then reads the result back into the build. GetCommandLine expands each setting and adds
 * it only when the result is not blank, so empty values fall back to the command's own defaults.
 * After the process exits, OnInterpretResult keeps the base class's success decision and, for the
 * "main" command only, parses the first JSON object in the console output. It logs ten fields from
 * that object in a debug group and copies four of them into build variables chosen by the user.
 * HandleProcessOutput keeps the main command's standard output out of the log at Normal log level,
 * so that JSON is only read back, not echoed.
 */
using System;
using System.Runtime.Serialization;
using Newtonsoft.Json.Linq;
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.WebApp
{
    /// <summary>
    /// Action Plugin for uploading deployments to Azure WebApps
    /// </summary>
    [DataContract]
    [PlugIn("Deployment", "Upload Azure Web App",
        IsPremium = true,
        DefaultInstanceName = "Upload Azure Web App [${WebAppName}]",
        HelpUrlKey = "AzureUploadWebAppActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class AzureUploadWebAppAction : AzureActionBase
    {
        //http://docs.microsoft.com/en-us/cli/azure/webapp#az_webapp_up
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "Web App Name", Order = 10, Validation = PluginValidationType.Required,
            Expandable = true, IsRequired = true, Type = PlugInPropertyType.Text,
            Description = "Name for the new web app. [--name]")]
        public String WebAppName { get; set; }

        /// <summary>
        /// Default adds no --location at all, Custom switches to CustomLocation, and any other
        /// member's enum name is passed as the argument text.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "Location", Order = 11, Group = "Settings", Default = nameof(AzureLocation.Default),
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Select a global region for the new web app. [--location]")]
        public AzureLocation Location { get; set; }

        /// <summary>
        /// Shown only when Location is Custom; it is variable-expanded and trimmed, and a blank
        /// result omits --location.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings", "Custom Location", Group = "Settings", Validation = PluginValidationType.Required, Order = 12,
            Type = PlugInPropertyType.Text)]
        [VisibilityRule(nameof(Location), PlugInRuleOperator.EqualTo, nameof(AzureLocation.Custom))]
        public String CustomLocation { get; set; }

        /// <summary>
        /// Same rules as Location: Default omits --sku, Custom uses CustomSku, and any other
        /// member's name is passed unquoted.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Settings", "Pricing Tier", Group = "Settings", Order = 13, Default = nameof(AzurePricingTier.Default),
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Pricing tier for the service plan for the new web app. [--sku]")]
        public AzurePricingTier Sku { get; set; }

        /// <summary>
        /// Shown only when Sku is Custom; after expansion and trimming it is passed unquoted, and a
        /// blank result omits --sku.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Settings", "Custom Pricing Tier", Group = "Settings", Order = 14, Expandable = true,
            Validation = PluginValidationType.Required,
            Type = PlugInPropertyType.Text)]
        [VisibilityRule(nameof(Sku), PlugInRuleOperator.EqualTo, nameof(AzurePricingTier.Custom))]
        public String CustomSku { get; set; }

        /// <summary>
        /// The regex rejects any whitespace, &lt;, &gt; or ?, so a value such as "my plan" fails
        /// validation.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Settings", "Plan", Group = "Settings", Order = 15, 
            Validation = PluginValidationType.Required, CustomValidationRegex = "^[^<>?\\s]*$", CustomValidationMessage = " cannot contain space, >, < or ?.",
            Expandable = true, Type = PlugInPropertyType.Text,
            Description = "Name of an existing or new app service plan to create the new web app under. [--plan]")]
        public String Plan { get; set; }

        /// <summary>
        /// The regex needs at least two characters, and the last must not be a dot: "rg1" passes,
        /// while "rg." and a single "a" fail.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Settings", "Resource Group", Group = "Settings", Order = 16, Expandable = true,
            Validation = PluginValidationType.Required,            
            CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$",
            CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$",
            Type = PlugInPropertyType.Text,
            Description = "Name of an existing or new resource group to create the new web app under. [--resource-group]")]
        public String ResourceGroup { get; set; }

        /// <summary>
        /// Receives the app_url field from the JSON result, and only after a successful main run.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Variables", "Application URL", Group = "Variables", Order = 15, Expandable = true,
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the URL of the uploaded web app.")]
        public String ApplicationUrlVariable { get; set; }

        /// <summary>
        /// Receives the location field from the JSON result.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Variables", "Location", Group = "Variables", Order = 16, Expandable = true,
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the location of the uploaded web app.")]
        public String LocationVariable { get; set; }

        /// <summary>
        /// Receives the resourcegroup field from the JSON result.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Variables", "Resource Group", Group = "Variables", Order = 17, Expandable = true,
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the resource group of the uploaded web app.")]
        public String ResourceGroupVariable { get; set; }

        /// <summary>
        /// Receives the sku field from the JSON result.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("Variables", "Pricing Tier", Group = "Variables", Order = 18, Expandable = true,
            Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the pricing tier of the uploaded web app.")]
        public String SkuVariable { get; set; }

        /// <summary>
        /// Argument order is fixed: webapp, up, the base class's common arguments, then name,
        /// location, sku, resource group and plan.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var commandLine = new ProcessArguments();

            // The subcommands are literal words, so they are never quoted.
            commandLine.Add("webapp", quote: QuoteType.Never);
            commandLine.Add("up", quote: QuoteType.Never);

            AppendCommonArgs(commandLine, context);

            // Each expansion passes a display label along with the value; a whitespace-only result
            // leaves the option out, and " myapp " becomes --name myapp after trimming.
            var name = context.ExpandSafeString(WebAppName, "Web App Name");
            if (!string.IsNullOrWhiteSpace(name))
                commandLine.AddWithValue("--name", name.Trim());

            if (Location != AzureLocation.Default)
            {
                // For a named member, Enum.GetName supplies the exact member name as the value;
                // only Custom reads free text.
                string location = Location == AzureLocation.Custom ? context.ExpandSafeString(CustomLocation, "Custom Location") : Enum.GetName(typeof(AzureLocation), Location);

                if (!string.IsNullOrWhiteSpace(location))
                    commandLine.AddWithValue("--location", location.Trim());
            }

            if (Sku != AzurePricingTier.Default)
            {
                string sku = Sku == AzurePricingTier.Custom ? context.ExpandSafeString(CustomSku, "Custom Pricing Tier") : Enum.GetName(typeof(AzurePricingTier), Sku);

                // Unlike location, the pricing tier is added with QuoteType.Never.
                if (!string.IsNullOrWhiteSpace(sku))
                    commandLine.AddWithValue("--sku", sku.Trim(), quote: QuoteType.Never);
            }

            var resourceGroup = context.ExpandSafeString(ResourceGroup, "Resource Group");
            if (!string.IsNullOrWhiteSpace(resourceGroup))
                commandLine.AddWithValue("--resource-group", resourceGroup.Trim());

            var plan = context.ExpandSafeString(Plan, "Plan");
            if (!string.IsNullOrWhiteSpace(plan))
                commandLine.AddWithValue("--plan", plan.Trim());
                
            return commandLine;
        }

        /// <summary>
        /// Failures and any command other than "main" return the base result unchanged; only a
        /// successful main run is parsed.
        /// </summary>
        protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
        {
            var isSuccess = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);

            if (!isSuccess || commandName != "main") 
                return isSuccess;

            try
            {
                // Only the first JSON object in the output is read. If none is found, the step
                // fails without logging a message of its own.
                JObject jsonResult = consoleOutput.ExtractFirstJsonObject();
                if (jsonResult == null)
                {
                    return false; 
                }

                // Begin and End messages wrap the per-field output in a collapsible "Results"
                // debug group.
                context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Debug, "Results"));
                var applicationUrl = ExtractAndOutputJsonValue(context, jsonResult, "Web App URL", "app_url");
                var location = ExtractAndOutputJsonValue(context, jsonResult, "Location", "location");
                var webappName = ExtractAndOutputJsonValue(context, jsonResult, "Web App Name", "name");
                // os, serverfarm, src_path and both version fields are only logged and are never
                // stored in variables.
                var os = ExtractAndOutputJsonValue(context, jsonResult, "OS", "os");
                var resourceGroup = ExtractAndOutputJsonValue(context, jsonResult, "Resource Group", "resourcegroup");
                var serverFarm = ExtractAndOutputJsonValue(context, jsonResult, "Server Farm", "serverfarm");
                var sku = ExtractAndOutputJsonValue(context, jsonResult, "Pricing Tier", "sku");
                var srcPath = ExtractAndOutputJsonValue(context, jsonResult, "Source Path", "src_path");
                var versionDetected = ExtractAndOutputJsonValue(context, jsonResult, "Version Detected", "version_detected");
                var versionCreated = ExtractAndOutputJsonValue(context, jsonResult, "Version Created", "version_to_create");
                
                context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Debug, "Results"));

                // Only these four values reach build variables; the chosen variable names come
                // from the Variables settings.
                SetVariableValue(context, ApplicationUrlVariable, applicationUrl);
                SetVariableValue(context, LocationVariable, location);
                SetVariableValue(context, ResourceGroupVariable, resourceGroup);
                SetVariableValue(context, SkuVariable, sku);
            }
            catch (Newtonsoft.Json.JsonReaderException jex)
            {
                // Only JsonReaderException is caught here and turned into a logged error plus
                // failure; any other exception propagates to the caller.
                context.SendLogMessage(new Message(MessageStatusType.Error, "An exception occurred while parsing json in result: " + jex.Message, true));
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Returning null for the main command's standard output means the base handler never sees
        /// it. Error-stream and warning output, other commands, and any LogLevel other than Normal
        /// still go through the base handler.
        /// </summary>
        protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            // Don't output object list json to log
            if(!isErrorStream && !isWarning && LogLevel == AzureLogLevel.Normal && commandName == "main")
                return null;

            return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
        }

    }
}
