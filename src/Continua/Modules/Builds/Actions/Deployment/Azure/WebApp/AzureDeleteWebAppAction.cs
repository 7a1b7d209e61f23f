using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.WebApp
{
    /// <summary>
    /// Delete an Azure web App
    /// </summary>
    [PlugIn("Deployment", "Delete Azure Web App", IsPremium = true, DefaultInstanceName = "Delete Web App [${WebAppId}]",
        HelpUrlKey = "AzureDeleteWebAppActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1), PlugInGroupOrder("Settings", 2), PlugInGroupOrder("Options", 3), PlugInGroupOrder("Environment", 4)]
    [DataContract]
    public class AzureDeleteWebAppAction : AzureActionBase
    {
        #region IBuildStepAction Members

        /// <summary>
        /// Resource Id of the Web App to delete. Stored as hidden control to filter based on selection in web app filter control.
        /// </summary>
        [DataMember(Order = 10), PlugInProperty("Settings", "WebAppId", Order = 10,
            Type = PlugInPropertyType.Hidden, Description = "Hidden control to store action identifier."), 
            ConditionalValueRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = "ResourceIds", FieldIfFalse = "WebAppName")]
        public string WebAppId { get; set; }

        /// <summary>
        /// Whether to identify the web apps by resource ids
        /// </summary>
        [DataMember(Order = 11), PlugInProperty("Settings", "Use Resource Id(s)", Order = 11, Type = PlugInPropertyType.Boolean)]
        public bool UseResourceIds { get; set; }

        /// <summary>
        /// Name of the web app to delete
        /// </summary>
        [DataMember(Order = 12), PlugInProperty("Settings", "Web App Name", Order = 12, 
            Expandable = true, IsRequired = true, Validation = PluginValidationType.None,
            Type = PlugInPropertyType.Text, Description = "Name of web app to delete. [--name]"),
         VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        public string WebAppName { get; set; }

        /// <summary>
        /// Name of the resource group to where the web app is located
        /// </summary>
        [DataMember(Order = 13), PlugInProperty("Settings", "Resource Group", Order = 13,
             Expandable = true, IsRequired = true, Validation = PluginValidationType.None,
             CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$", CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$",
             Type = PlugInPropertyType.Text, Description = "Name of the resource group the web app is under. [--resource-group]"),
         VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        public string ResourceGroup { get; set; }
        
        /// <summary>
        /// Resource Ids of the Web Apps to delete
        /// </summary>
        [DataMember(Order = 14), PlugInProperty("Settings", "Resource ID(s)", Order = 14,
            Expandable = true, IsRequired = true,
            Type = PlugInPropertyType.Memo, Description = "List of resource IDs of web apps to delete. One ID per line. [--ids]"),
         VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True")]
        public string[] ResourceIds { get; set; }

        /// <summary>
        /// The name of the slot,  Default to the production slot if not specified
        /// </summary>
        [DataMember(Order = 15), PlugInProperty("Settings", "Slot", Group = "Settings", Validation = PluginValidationType.None, Order = 15, Expandable = true,
             Type = PlugInPropertyType.Text, Description = "The name of the slot. Leave empty to default to the production slot. [--slot]")]
        public string Slot { get; set; }

        /// <summary>
        /// Keep the DNS registration of the web app
        /// </summary>
        [DataMember(Order = 16), PlugInProperty("Settings", "Keep DNS registration. [--keep-dns-registration]", Group = "Settings",
        Order = 16, Type = PlugInPropertyType.Boolean)]
        public bool KeepDNSRegistration { get; set; }

        /// <summary>
        /// Keep the app service plan even if it is empty
        /// </summary>
        [DataMember(Order = 17), PlugInProperty("Settings", "Keep empty app service plan. [--keep-empty-plan]", Group = "Settings",
        Order = 17, Type = PlugInPropertyType.Boolean)]
        public bool KeepEmptyAppServicePlan { get; set; }

        /// <summary>
        /// Keep app metrics when deleting the app serivce, default false
        /// </summary>
        [DataMember(Order = 18), PlugInProperty("Settings", "Keep app metrics. [--keep-metrics]", Group = "Settings",
        Order = 18, Type = PlugInPropertyType.Boolean)]
        public bool KeepAppMetrics { get; set; }

        /// <summary>
        /// Builds the az arguments for "webapp delete". Resource ids and name/resource-group are
        /// mutually exclusive targets: when UseResourceIds is set, --ids is passed instead of
        /// --name and --resource-group, while slot and the keep flags still apply.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            var commandLine = new ProcessArguments();
            commandLine.Add("webapp");
            commandLine.Add("delete");

            // Common arguments come right after the subcommand and before the target selectors, so
            // the base class options apply to every path through this method.
            AppendCommonArgs(commandLine, context);

            if (UseResourceIds)
            {
                // Expansion happens per line; the multiline field holds one id per line, so each
                // entry is a single resource id.
                var resourceIds = context.ExpandSafeStrings(ResourceIds, "Resource ID(s)");
                var formattedIds = string.Empty;
                foreach (var resourceId in resourceIds)
                {
                    // Blank or whitespace-only lines are dropped so stray empty lines in the field
                    // do not produce empty tokens. For example, lines "a", "", " b " give "a b ".
                    if (!string.IsNullOrWhiteSpace(resourceId))
                        formattedIds += resourceId.Trim() + " ";
                }

                // If every line was blank, --ids is omitted entirely rather than passed with no
                // value, leaving the command without a target.
                if (!string.IsNullOrWhiteSpace(formattedIds))
                    commandLine.AddWithValue("--ids", formattedIds.Trim(), QuoteType.None);

                // Targeting by id keeps --name and --resource-group off the command.
            }
            else
            {
                // Web App name
                var formattedAppName = context.ExpandSafeString(WebAppName, "Web App Name");
                // Each optional value is trimmed and only added when non-blank, so an expression that
                // expands to nothing just leaves the switch out.
                if (!string.IsNullOrWhiteSpace(formattedAppName))
                    commandLine.AddWithValue("--name", formattedAppName.Trim(), QuoteType.Double);

                // Resource Group
                var formattedResourceGroup = context.ExpandSafeString(ResourceGroup, "Resource Group");
                if (!string.IsNullOrWhiteSpace(formattedResourceGroup))
                    commandLine.AddWithValue("--resource-group", formattedResourceGroup.Trim(), QuoteType.Double);
            }

            // Slot
            var formattedSlot = context.ExpandSafeString(Slot, "Slot");
            // An empty slot leaves --slot off, which targets the production slot.
            if (!string.IsNullOrWhiteSpace(formattedSlot))
                commandLine.AddWithValue("--slot", formattedSlot.Trim(), QuoteType.Double);

            // The keep flags are bare switches with no value and appear only when enabled.
            if (KeepDNSRegistration)
                commandLine.Add("--keep-dns-registration");

            if (KeepEmptyAppServicePlan)
                commandLine.Add("--keep-empty-plan");

            if (KeepAppMetrics)
                commandLine.Add("--keep-metrics");

            return commandLine;
        }
        #endregion
    }
}
