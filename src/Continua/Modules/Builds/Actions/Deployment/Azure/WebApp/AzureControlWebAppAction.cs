using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.WebApp
{
    /// <summary>
    /// Represents an action that controls an Azure Web App.
    /// </summary>
    [PlugIn("Deployment", "Control Azure Web App", DefaultInstanceName = "Control Azure Web App [${Action} ${WebAppId}]", IsPremium = true, HelpUrlKey = "AzureControlWebAppActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Settings", 2)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    [DataContract]
    public class AzureControlWebAppAction : AzureActionBase
    {
        /// <summary>
        /// Gets or sets the identifier of the web app(s) to control.
        /// </summary>
        [PlugInProperty("Settings", "WebAppId", Order = 10, Description = "Hidden control to store action identifier.", Type = PlugInPropertyType.Hidden)]
        [ConditionalValueRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = nameof(ResourceIds), FieldIfFalse = nameof(WebAppName))]
        [DataMember(Order = 10)]
        public string WebAppId { get; set; }

        /// <summary>
        /// Gets or sets the control action to perform on the web app.
        /// </summary>
        [PlugInProperty("Settings", "Action", Order = 11, IsRequired = true, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        [DataMember(Order = 11)]
        public AzureWebAppControlAction Action { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether resource ID(s) should be used to select the web app(s).
        /// </summary>
        [PlugInProperty("Settings", "Use resource ID(s) to specify web apps to control", Order = 12, Type = PlugInPropertyType.Boolean)]
        [DataMember(Order = 12)]
        public bool UseResourceIds { get; set; }

        /// <summary>
        /// Gets or sets the web app name.
        /// </summary>
        [PlugInProperty("Settings", "Web App Name", Order = 13, Validation = PluginValidationType.None, Expandable = true, IsRequired = true, Type = PlugInPropertyType.Text, Description = "Name of the web app to control. [--name]")]
        [VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        [DataMember(Order = 13)]
        public string WebAppName { get; set; }

        /// <summary>
        /// Gets or sets the resource group the target web app belongs to.
        /// </summary>
        [PlugInProperty("Settings", "Resource Group", Order = 14, Expandable = true, Type = PlugInPropertyType.Text, IsRequired = true, Validation = PluginValidationType.None, CustomValidationRegex = @"^[-\w\._\(\)]+[^\.]$", CustomValidationMessage = @" names in Azure must conform to the regular expression: ^[-\w\._\(\)]+[^\.]$", Description = "Name of the resource group the web app is under. [--resource-group]")]
        [VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        [DataMember(Order = 14)]
        public string ResourceGroup { get; set; }

        /// <summary>
        /// Gets or sets the resource IDs of the target web apps.
        /// </summary>
        [PlugInProperty("Settings", "Resource ID(s)", Order = 15, Expandable = true, Type = PlugInPropertyType.Memo, IsRequired = true, Description = "List of web app resource IDs to control. One ID per line. [--ids]")]
        [VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True")]
        [DataMember(Order = 15)]
        public string[] ResourceIds { get; set; }

        /// <summary>
        /// Gets or sets the name of the web apps slot.
        /// </summary>
        [PlugInProperty("Settings", "Slot", Group = "Settings", Order = 16, Expandable = true, Type = PlugInPropertyType.Text, Description = "The name of the slot. Leave empty to default to the production slot. [--slot]")]
        [DataMember(Order = 16)]
        public string Slot { get; set; }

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
            switch (Action)
            {
                // Only Start and Stop get their own verb; every other enum value, including any
                // added later, falls through to "restart".
                case AzureWebAppControlAction.Start:
                    args.Add("start");
                    break;
                case AzureWebAppControlAction.Stop:
                    args.Add("stop");
                    break;
                // Acts as the catch-all, so a value outside Start and Stop never leaves the
                // command without a verb.
                default:
                    args.Add("restart");
                    break;
            }

            // Add all the other common args
            AppendCommonArgs(args, context);

            // Add the web app ids
            if (UseResourceIds)
            {
                // Get the expanded values
                string[] ids = context.ExpandSafeStrings(ResourceIds, "Resource ID(s)");

                // Build arg value string
                string value = string.Empty;
                // Blank lines from the one-ID-per-line field are dropped and each kept ID is
                // trimmed, so "a\n\n b " becomes "a b".
                foreach (string id in ids)
                {
                    // Skipping whitespace-only entries keeps stray double spaces out of the joined
                    // list.
                    if (!string.IsNullOrWhiteSpace(id))
                        value += id.Trim() + " ";
                }
                // When every entry is blank, no --ids flag is emitted at all rather than an empty
                // one.
                if (!string.IsNullOrWhiteSpace(value))
                    args.AddWithValue("--ids", value.Trim(), QuoteType.None);

                // In resource ID mode name and resource group are left off; the slot still
                // applies.
            }

            // Used only when resource IDs are off, so the app is selected by name plus resource
            // group.
            string webAppName = context.ExpandSafeString(WebAppName, "Web App Name");
            // A name that expands to blank is left out and the tool is left to report the missing
            // argument.
            if (!UseResourceIds && !string.IsNullOrWhiteSpace(webAppName))
                args.AddWithValue("--name", webAppName.Trim());

            // Expanded separately from the name; both are needed to select an app when IDs are not
            // used.
            string resourceGroup = context.ExpandSafeString(ResourceGroup, "Resource Group");
            if (!UseResourceIds && !string.IsNullOrWhiteSpace(resourceGroup))
                args.AddWithValue("--resource-group", resourceGroup.Trim());

            // The slot applies in both modes.
            string slot = context.ExpandSafeString(Slot, "Slot");
            // An empty slot omits --slot, which the field describes as targeting the production
            // slot.
            if (!string.IsNullOrWhiteSpace(slot))
                args.AddWithValue("--slot", slot.Trim());

            // Arguments are in the order verb, common arguments, then the selection flags.
            return args;
        }
    }
}
