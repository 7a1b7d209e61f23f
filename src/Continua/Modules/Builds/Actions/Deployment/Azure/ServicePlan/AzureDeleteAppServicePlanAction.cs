/*
 * Defines a premium deployment action that deletes Azure App Service plans, selected either by
 * name and resource group or by a list of resource IDs. UseResourceIds decides which properties
 * are visible, which field the hidden PlanId's rule names for the instance name, and which branch
 * GetCommandLine takes. Every argument list starts with 'appservice plan delete --yes', followed
 * by the shared arguments from AzureActionBase. Neither result interpretation nor output handling
 * is overridden.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.ServicePlan
{
    /// <summary>
    /// Ordered groups are only Authentication, Options and Environment. The default instance name
    /// embeds PlanId.
    /// </summary>
    [DataContract]
    [PlugIn("Deployment", "Delete Azure App Service Plan",
        IsPremium = true,
        DefaultInstanceName = "Delete Azure App Service Plan [${PlanId}]",
        HelpUrlKey = "AzureDeleteAppServicePlanActionHelp",
        HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public class AzureDeleteAppServicePlanAction : AzureActionBase
    {
        #region Public Properties

        /// <summary>
        /// A hidden field. Its rule pairs UseResourceIds True with ResourceIds and False with
        /// PlanName, and the instance name template reads PlanId.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", 
            "PlanId", Order = 10,
            Description = "Hidden control to store action identifier.",
            Type = PlugInPropertyType.Hidden)]
        [ConditionalValueRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True",
        FieldIfTrue = "ResourceIds", FieldIfFalse = "PlanName")]
        public string PlanId { get; set; }

        /// <summary>
        /// Switches which fields are visible and which GetCommandLine branch runs. When true,
        /// PlanName and ResourceGroup are ignored even if set.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("Settings", 
            "Use Resource Id(s)", Order = 11, 
            Type = PlugInPropertyType.Boolean)]
        public bool UseResourceIds { get; set; }

        /// <summary>
        /// Visible only when UseResourceIds is false.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("Settings", 
            "Plan Name", Order = 12, 
            Expandable = true,
            IsRequired = true,
            Validation = PluginValidationType.Required,
            Type = PlugInPropertyType.Text, 
            Description = "Name of app service plan to delete. [--name]")]
        [VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        public string PlanName { get; set; }

        /// <summary>
        /// Uses the same regex as the create actions: at least two characters, and the last one
        /// must not be a dot.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Settings", 
            "Resource Group", Order = 13, 
            Expandable = true,
            IsRequired = true,
            Validation = PluginValidationType.None,
            CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$",
            CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$",
            Type = PlugInPropertyType.Text, 
            Description = "Name of the resource group the app service plan is under. [--resource-group]")]
        [VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        public string ResourceGroup { get; set; }

        /// <summary>
        /// One ID per line. Each line is expanded, blank lines are skipped, and the rest are joined
        /// with spaces into --ids.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Settings", 
            "Resource ID(s)", Order = 14, 
            Expandable = true,
            IsRequired = true,
            Type = PlugInPropertyType.Memo, 
            Description = "List of resource IDs of app service plans to delete. One ID per line. [--ids]")]
        [VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True")]
        public string[] ResourceIds { get; set; }

        /// <summary>
        /// Overridden to show Subscription under General at order 50 as expandable text.
        /// </summary>
        [DataMember(Order = 50)]
        [PlugInProperty("General", 
            "Subscription", Order = 50,
            Expandable = true,
            Type = PlugInPropertyType.Text,
            Description = "Name or ID of the subscription. Leave blank for default. [--subscription]")]
        public override string Subscription { get; set; }

        #endregion Public Properties

        #region Protected Methods

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // Derived classes define the action-specific method
            var arguments = new ProcessArguments();
            arguments.Add("appservice");
            arguments.Add("plan");
            // The command path must precede --yes and the common arguments.
            arguments.Add("delete");

            // Add the Confirmation argument to force deletion without prompt for confirmation
            arguments.Add("--yes");


            // Add the common arguments
            AppendCommonArgs(arguments, context);

            if (UseResourceIds)
            {
                // If we are using resource ids, add the Ids argument with the lsit of resource ids to delete
                var ids = context.ExpandSafeStrings(ResourceIds, "Resource ID(s)");
                // For example, ["/subs/a", "", " /subs/b "] builds "/subs/a /subs/b " and trims it
                // to "/subs/a /subs/b".
                var idsString = string.Empty;

                foreach (var i in ids)
                {
                    if (string.IsNullOrWhiteSpace(i)) continue;
                    idsString += i.Trim() + " "; // Space separated
                }

                // If every line is blank, no --ids is added, yet this branch still returns.
                if (!string.IsNullOrWhiteSpace(idsString))
                {
                    // Resource ids are space separated, so no quotes required
                    arguments.AddWithValue("--ids",
                        idsString.Trim(), 
                        QuoteType.None);
                }

                // Returning early means --ids is never combined with --name or --resource-group.
                return arguments;
            }

            // Otherwise, use the plan name and resource group to locate the plan for deletion
            var planName = context.ExpandSafeString(PlanName, "Plan Name");
            // A plan name that expands to blank adds no --name.
            if (!string.IsNullOrWhiteSpace(planName))
            {
                arguments.AddWithValue("--name", planName.Trim(), QuoteType.QuoteString);
            }

            var resourceGroup = context.ExpandSafeString(this.ResourceGroup, "Resource Group");
            // A resource group that expands to blank adds no --resource-group.
            if (!string.IsNullOrWhiteSpace(resourceGroup))
            {
                arguments.AddWithValue("--resource-group",
                    resourceGroup.Trim(),
                    QuoteType.QuoteString);
            }

            return arguments;
        }

        #endregion Protected Methods
    }
}
