/*
 * Builds an Azure CLI group delete command for the single resource group named by GroupName. It
 * overrides only the command line and re-declares Subscription for the General group.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.ResourceGroup
{
    [PlugIn("Deployment", "Delete Azure Resource Group", IsPremium = true, DefaultInstanceName = "Delete Azure Resource Group [${GroupName}]",
        HelpUrlKey = "AzureDeleteResourceGroupActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Options", 3)]
    [PlugInGroupOrder("Environment", 4)]
    [System.Runtime.Serialization.DataContract]
    public class AzureDeleteResourceGroupAction : AzureActionBase
    {

        public AzureDeleteResourceGroupAction()
        {

        }

        #region Configuration

        /// <summary>
        /// The name must be at least two characters long and may contain hyphens, word characters,
        /// dots, underscores and parentheses. It must not end with a dot, so "rg." fails.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "Group Name", Order = 10, Type = PlugInPropertyType.Text,Expandable = true, IsRequired = true,
            Description = "Name of resource group to delete. [--name]", Validation = PluginValidationType.None, CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$",
            CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$")]
        public string GroupName { get; set; }

        #endregion

        #region Options
        [DataMember(Order = 50)]
        [PlugInProperty("General", "Subscription", Order = 50, Type = PlugInPropertyType.Text,
            Description = "Name or ID of the subscription. Leave blank for default. [--subscription]", Expandable = true)]
        public override string Subscription { get; set; }
        #endregion
        

        #region  Execution
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();

            arguments.Add("group");
            arguments.Add("delete");
            // --yes answers the CLI's delete confirmation in advance, so the command does not stop
            // to wait for input during a build.
            arguments.Add("--yes");

            AppendCommonArgs(arguments, context);

            // The group name is expanded and trimmed, then added single-quoted. If it is blank
            // after expansion, the --name flag is left out.
            string name = context.ExpandSafeString(GroupName, "Group Name");
            if (!string.IsNullOrWhiteSpace(name))
            {
                arguments.AddWithValue("--name", name.Trim(), QuoteType.Single);
            }

            return arguments;
        }


        #endregion

    }
}
