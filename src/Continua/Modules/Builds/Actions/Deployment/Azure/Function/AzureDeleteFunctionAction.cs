/*
 * Builds an Azure CLI webapp delete command that removes either one app named in a resource group
 * or a set of apps given by resource ID, depending on UseResourceIds. The two modes exclude each
 * other: the visibility rules show only the fields for the chosen mode, and GetCommandLine reads
 * only those fields. GetCommandLine is the only execution step this class overrides.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Function
{
    [PlugIn("Deployment", "Delete Azure Function", IsPremium = true, DefaultInstanceName = "Delete Azure Function [${FunctionId}]",
        HelpUrlKey = "AzureDeleteFunctionActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    [System.Runtime.Serialization.DataContract]
    public class AzureDeleteFunctionAction : AzureActionBase
    {

        public AzureDeleteFunctionAction()
        {

        }

        #region Configuration

        /// <summary>
        /// This hidden value is filled by the conditional rule from ResourceIds when UseResourceIds
        /// is True, and from FunctionName otherwise. It supplies the ${FunctionId} shown in the
        /// default instance name.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("Settings", "FunctionId", Order = 10, Type = PlugInPropertyType.Hidden,
            Description = "Hidden control to store action identifier.")]
        [ConditionalValueRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True",
            FieldIfTrue = "ResourceIds",
            FieldIfFalse = "FunctionName")]
        public string FunctionId { get; set; }

        [DataMember(Order = 11)]
        [PlugInProperty("Settings", "Use Resource Id(s)", Order = 11, Type = PlugInPropertyType.Boolean)]
        public bool UseResourceIds { get; set; }

        [DataMember(Order = 12)]
        [PlugInProperty("Settings", "Function Name", Order = 12, Type = PlugInPropertyType.Text, Expandable = true, IsRequired = true,
            Validation = PluginValidationType.None, Description = "Name of function app to delete. [--name]")]
        [VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        public string FunctionName { get; set; }

        [DataMember(Order = 13)]
        [PlugInProperty("Settings", "Resource Group", Order = 13, Type = PlugInPropertyType.Text,Expandable = true, IsRequired = true,
            Description = "Name of the resource group the function app is under. [--resource-group]",
            Validation = PluginValidationType.None, CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$",
            CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$")]
        [VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
        public string ResourceGroup { get; set; }

        /// <summary>
        /// The list is entered one ID per line, and each entry is expanded separately.
        /// </summary>
        [DataMember(Order = 14)]
        [PlugInProperty("Settings", "Resource ID(s)", Order = 14, Type = PlugInPropertyType.Memo, Expandable = true, IsRequired = true,
            Description = "List of resource IDs of function apps to delete. One ID per line. [--ids]")]
        [VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True")]
        public string[] ResourceIds { get; set; }
        #endregion
        #region Options
        /// <summary>
        /// This override re-declares the base Subscription property so that it appears in the
        /// General group at order 50.
        /// </summary>
        [DataMember(Order = 50)]
        [PlugInProperty("General", "Subscription", Order = 50, Type = PlugInPropertyType.Text,
            Description = "Name or ID of the subscription. Leave blank for default. [--subscription]", Expandable = true)]
        public override string Subscription { get; set; }
        #endregion

        #region Execution

        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments arguments = new ProcessArguments();
            arguments.Add("webapp");
            arguments.Add("delete");

            AppendCommonArgs(arguments, context);

            // In ID mode, non-blank expanded entries are trimmed and joined with spaces. For
            // example, the entries "/a ", "" and " /b" produce "/a /b " and then "/a /b" after the
            // final Trim. If every entry is blank, no --ids flag is added.
            if (UseResourceIds)
            {
                var ids = context.ExpandSafeStrings(ResourceIds, "Resource ID(s)");
                string idList = string.Empty;
                foreach (var id in ids)
                {
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        idList += id.Trim() + " ";
                    }
                }
                if (!string.IsNullOrWhiteSpace(idList))
                {
                    // The list is added unquoted so that each space-separated ID reaches the
                    // command as its own word.
                    arguments.AddWithValue("--ids", idList.Trim(), QuoteType.None);
                }
            }
            else
            {
                // In name mode, the name and the resource group are each expanded, trimmed and
                // single-quoted. Either one is left out if it is blank.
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
            }
            return arguments;
        }

        #endregion

    }

}
