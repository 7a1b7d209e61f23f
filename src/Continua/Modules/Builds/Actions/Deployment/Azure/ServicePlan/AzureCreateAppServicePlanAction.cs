/*
 * Defines a premium deployment action that creates an Azure App Service plan and can copy parts of
 * the result into build variables. GetCommandLine builds an 'appservice plan create' argument
 * list: first the shared arguments from AzureActionBase, then only the options whose settings
 * differ from their defaults or expand to non-blank text. After the base interpretation succeeds
 * for the main command, OnInterpretResult parses the first JSON object in the output, logs its
 * fields in a Results group and sets up to four variables. HandleProcessOutput bypasses the base
 * handler for the main command's ordinary output at Normal log level. No Validate override exists,
 * so a Default location just leaves --location out.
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

namespace Continua.Modules.Builds.Actions.Deployment.Azure.ServicePlan
{
    /// <summary>
    /// The default instance name embeds PlanName. The group order matches the other create action.
    /// </summary>
    [DataContract]
    [PlugIn("Deployment", "Create Azure App Service Plan",
        IsPremium = true, 
        DefaultInstanceName = "Create Azure App Service Plan [${PlanName}]", 
        HelpUrlKey = "AzureCreateAppServicePlanActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Variables", 3)]
    [PlugInGroupOrder("Options", 4)]
    [PlugInGroupOrder("Environment", 5)]
    public class AzureCreateAppServicePlanAction : AzureActionBase
    {
        #region Public Properties

        /// <summary>
        /// Required text that may contain variables; it is expanded and trimmed before it becomes
        /// --name.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", 
            "Plan Name", Order = 10, 
            Expandable = true,
            IsRequired = true,
            Validation = PluginValidationType.Required,
            Type = PlugInPropertyType.Text, 
            Description = "Name for the new app service plan. [--name]")]
        public string PlanName { get; set; }

        /// <summary>
        /// Uses the same regex as resource group names, so at least two characters are needed and
        /// the last cannot be a dot: "web-rg" passes, "web-rg." fails.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings", 
            "Resource Group", Order = 11, 
            Expandable = true,
            IsRequired = true,
            Validation = PluginValidationType.None,
            CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$",
            CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$",
            Type = PlugInPropertyType.Text, 
            Description = "Name of the resource group to create the new app service plan under. [--resource-group]")]
        public string ResourceGroup { get; set; }

        /// <summary>
        /// Default adds no --location. Custom switches to CustomLocation, and any other member
        /// passes its enum name.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings",
            "Location", Order = 12, Group = "Settings",
            Default = "Default",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Select a global region for the new app service plan. [--location]")]
        public AzureLocation Location { get; set; }

        /// <summary>
        /// Visible only when Location is Custom. When set, its expanded text is used in place of an
        /// enum name.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Settings", 
            "Custom Location", Order = 13, 
            Group = "Settings",
            Validation = PluginValidationType.Required,
            Type = PlugInPropertyType.Text)]
        [VisibilityRule("Location", PlugInRuleOperator.EqualTo, "Custom")]
        public string CustomLocation { get; set; }

        /// <summary>
        /// Only HyperV and Linux add a flag. Every other member, including Default, adds nothing.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Settings",
            "Host Type", Order = 14, 
            Default = "Default",
            Group = "Settings",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Specify whether to host web apps under this plan on a Windows container or Linux workers. [--hyper-v|--is-linux]")]
        public AzurePlanHost HostType { get; set; }

        /// <summary>
        /// Defaults to 1 and is checked as a positive integer. GetCommandLine passes it only when
        /// it is above 1.
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Settings",
            "Number of Workers", Order = 15, 
            Default = "1",
            Group = "Settings",
            Type = PlugInPropertyType.Numeric,
            Validation = PluginValidationType.PositiveInteger,
            Description = "Number of workers to be allocated to plan. [--number-of-workers]")]
        public int NumberOfWorkers { get; set; }

        /// <summary>
        /// Follows the same Default/Custom pattern as Location. A named member passes its enum name
        /// as the sku value, unquoted.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Settings",
            "Pricing Tier", Order = 16, 
            Default = "Default",
            Group = "Settings",
            Type = PlugInPropertyType.Selection,
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
            Description = "Pricing tier for the app service plan. [--sku]")]
        public AzurePricingTier Sku { get; set; }

        /// <summary>
        /// Visible only when Sku is Custom; its expanded text becomes --sku.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Settings", 
            "Custom Pricing Tier", Order = 17, 
            Group = "Settings",
            Validation = PluginValidationType.Required,
            Expandable = true,
            Type = PlugInPropertyType.Text)]
        [VisibilityRule("Sku", PlugInRuleOperator.EqualTo, "Custom")]
        public string CustomSku { get; set; }

        /// <summary>
        /// Passed as a single unquoted value rather than split into separate arguments as the
        /// resource group action does.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("Settings",
            "Tags", Order = 18, Expandable = true, 
            Group = "Settings",
            Type = PlugInPropertyType.Text,
            Description = "Space-separated tags in 'key[=value]' format. [--tags]")]
        public string Tags { get; set; }

        /// <summary>
        /// Names the variable that receives the "location" field of the returned JSON.
        /// </summary>
        [DataMember(Order = 19)]
        [PlugInProperty("Variables", 
            "Location", Order = 19, 
            Group = "Variables", Expandable = true,
            Type = PlugInPropertyType.Selection, 
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the location of the new app service plan.")]
        public string LocationVariable { get; set; }

        /// <summary>
        /// Names the variable that receives the "resourceGroup" field.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Variables", 
            "Resource Group", Order = 20, 
            Group = "Variables", Expandable = true,
            Type = PlugInPropertyType.Selection, 
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the resource group of the new app service plan.")]
        public string ResourceGroupVariable { get; set; }

        /// <summary>
        /// Names the variable that receives the "id" field.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Variables", 
            "Plan ID", Order = 21, 
            Group = "Variables", Expandable = true,
            Type = PlugInPropertyType.Selection, 
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the id of the new app service plan.")]
        public string PlanIdVariable { get; set; }

        /// <summary>
        /// Names the variable that receives the value read with the key "sku.name".
        /// </summary>
        [DataMember(Order = 22)]
        [PlugInProperty("Variables", 
            "Pricing Tier", Order = 22, 
            Group = "Variables", Expandable = true,
            Type = PlugInPropertyType.Selection, 
            ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter),
            ValueOptionsGetterBlankSelectionText = "(select a variable)",
            Description = "Select the name of the build variable to set with the pricing tier of the new app service plan.")]
        public string SkuVariable { get; set; }

        #endregion Public Properties

        #region Protected Methods

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // Derived classes define the action-specific method
            var arguments = new ProcessArguments();
            // The three words "appservice plan create" must come first, ahead of the options from
            // AppendCommonArgs.
            arguments.Add("appservice");
            arguments.Add("plan");
            arguments.Add("create");

            // Add the common arguments
            AppendCommonArgs(arguments, context);

            // Add the Plan Name argument
            var planName = context.ExpandSafeString(PlanName, "Plan Name");
            // A plan name that expands to blank adds no --name.
            if (!string.IsNullOrWhiteSpace(planName))
            {
                arguments.AddWithValue("--name", planName.Trim(), QuoteType.QuoteString);
            }

            //Add the Resource Group argument
            var resourceGroup = context.ExpandSafeString(this.ResourceGroup, "Resource Group");
            // A resource group that expands to blank adds no --resource-group.
            if (!string.IsNullOrWhiteSpace(resourceGroup))
            {
                arguments.AddWithValue("--resource-group",
                    resourceGroup.Trim(),
                    QuoteType.QuoteString);
            }

            // Add Host type argument
            if (HostType == AzurePlanHost.HyperV)
            {
                // The else-if means at most one host flag is added: HyperV gives --hyper-v and
                // Linux gives --is-linux.
                arguments.Add("--hyper-v");
            } else if (HostType == AzurePlanHost.Linux)
            {
                arguments.Add("--is-linux");
            }

            // Add the Location argument, or its associated custom value.
            if (Location != AzureLocation.Default)
            {
                // Custom takes the expanded CustomLocation; any other non-Default member passes
                // its own enum name.
                var locationValue = Location == AzureLocation.Custom
                    ? context.ExpandSafeString(CustomLocation, "Custom Location")
                    : System.Enum.GetName(typeof(AzureLocation), Location);

                // A blank custom location leaves --location out.
                if (!string.IsNullOrWhiteSpace(locationValue))
                {
                    arguments.AddWithValue("--location",
                        locationValue.Trim(),
                        QuoteType.QuoteString);
                }
            }

            // Add Number of Workers argument
            if (NumberOfWorkers > 1)
            {
                // For example, 3 workers add "--number-of-workers 3", while the default of 1 adds
                // nothing.
                arguments.AddWithValue("--number-of-workers",
                    NumberOfWorkers.ToString(),
                    QuoteType.None);
            }

            // Add the Pricing Teir/SKU argument, or its associated custom value.
            if (Sku != AzurePricingTier.Default)
            {
                // Custom takes the expanded CustomSku text; any other non-Default member passes
                // its enum name.
                var skuValue = Sku == AzurePricingTier.Custom
                    ? context.ExpandSafeString(CustomSku, "Custom Pricing Tier")
                    : System.Enum.GetName(typeof(AzurePricingTier), Sku);

                if (!string.IsNullOrWhiteSpace(skuValue))
                {
                    arguments.AddWithValue("--sku",
                        skuValue.Trim(),
                        QuoteType.None);
                }
            }

            // Add the Tags argument
            var tags = context.ExpandSafeString(Tags, "Tags");
            if (!string.IsNullOrWhiteSpace(tags))
            {
                // For example, "env=prod team=ops" is added as the one unquoted value "env=prod
                // team=ops".
                arguments.AddWithValue("--tags",
                    tags.Trim(),
                    QuoteType.None);
            }

            return arguments;
        }

        protected override bool OnInterpretResult(IBuildSteppingContext context,
            string commandName,
            int exitCode,
            string consoleOutput)
        {

            var result = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
            // A failed base result is returned as-is, and only output from the command named
            // "main" is parsed.
            if (!result || commandName != "main") return result;

            try
            {
                var outputJson = consoleOutput.ExtractFirstJsonObject();
                // Missing JSON fails the action before any Results group is logged.
                if (outputJson == null) return false;

                // Fourteen fields are logged inside this group. Only location, id, resourceGroup
                // and the sku name are kept.
                context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));

                ExtractAndOutputJsonValue(context, outputJson, "Geographical Region", "geoRegion");
                var location    = ExtractAndOutputJsonValue(context, outputJson, "Location", "location");
                ExtractAndOutputJsonValue(context, outputJson, "Is HyperV", "hyperV");
                var id          = ExtractAndOutputJsonValue(context, outputJson, "Plan ID", "id");
                ExtractAndOutputJsonValue(context, outputJson, "Kind", "kind");
                ExtractAndOutputJsonValue(context, outputJson, "Maximum No. of Workers", "maximumNumberOfWorkers");
                ExtractAndOutputJsonValue(context, outputJson, "Plan Name", "name");
                ExtractAndOutputJsonValue(context, outputJson, "Number of Sites", "numberOfSites");
                var rg          = ExtractAndOutputJsonValue(context, outputJson, "Resource Group", "resourceGroup");
                var sku         = ExtractAndOutputJsonValue(context, outputJson, "Pricing Tier", "sku.name");
                ExtractAndOutputJsonValue(context, outputJson, "Status", "status");
                ExtractAndOutputJsonValue(context, outputJson, "Subscription ID", "subscription");
                ExtractAndOutputJsonValue(context, outputJson, "Tags", "tags");
                ExtractAndOutputJsonValue(context, outputJson, "Type", "type");

                context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));
                // Variables are set after the group closes. Each one is written to the variable
                // name chosen under Variables.
                SetVariableValue(context, PlanIdVariable, id);
                SetVariableValue(context, LocationVariable, location);
                SetVariableValue(context, ResourceGroupVariable, rg);
                SetVariableValue(context, SkuVariable, sku);
            }
            catch (Newtonsoft.Json.JsonReaderException excep)
            {
                // Only JSON reader errors are caught. They are logged and make the step fail.
                context.SendLogMessage(new Message(MessageStatusType.Error,
                    $"An exception occurred while parsing json in result: {excep.Message}"));
                return false;
            }

            return true;
        }

        protected override string HandleProcessOutput(IBuildSteppingContext context,
            string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
        {
            // Errors, warnings, non-Normal log levels and commands other than main go to the base
            // handler. Ordinary main output at Normal level returns null instead.
            if (isErrorStream || isWarning || LogLevel != AzureLogLevel.Normal || commandName != "main")
                return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);

            return null;
        }

        #endregion Protected Methods
    }
}
