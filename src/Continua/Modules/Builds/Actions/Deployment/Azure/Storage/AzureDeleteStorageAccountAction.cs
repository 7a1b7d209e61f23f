using System;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage
{
	/// <summary>
	/// Action for deleting an existing Azure storage account.
	/// </summary>
	[DataContract]
	[PlugIn("Deployment", "Delete Azure Storage Account", IsPremium = true, DefaultInstanceName = "Delete Azure Storage Account [${AccountId}]",
		HelpUrlKey = nameof(ActionResources.AzureDeleteStorageAccountActionHelp), HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	[PlugInGroupOrder("Authentication", 1)]
	[PlugInGroupOrder("Options", 3)]
	[PlugInGroupOrder("Environment", 4)]
	public class AzureDeleteStorageAccountAction : AzureActionBase
	{
		#region Public Properties

		/// <summary>
		/// The storage account identifier. Hidden property required for database upgrade.
		/// </summary>
		[DataMember(Order = 10)]
		[PlugInProperty("Settings", "AccountId", Order = 10, Description = "Hidden control to store action identifier.", Type = PlugInPropertyType.Hidden)]
		[ConditionalValueRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = nameof(ResourceIds), FieldIfFalse =nameof(AccountName))]
		public string AccountId { get; set; }

		/// <summary>
		/// Whether to use storage account ids in the deletion.
		/// </summary>
		[DataMember(Order = 11)]
		[PlugInProperty("Settings", "Use Resource Id(s)", Order = 11, Type = PlugInPropertyType.Boolean)]
		public bool UseResourceIds { get; set; }


		/// <summary>
		/// The name of the storage account.
		/// </summary>
		[DataMember(Order = 12)]
		[PlugInProperty("Settings", "Account Name", Order = 12, Expandable = true, Validation = PluginValidationType.Required,
			CustomValidationRegex = @"^[a-z\d]+$", CustomValidationMessage = " can only contain lowercase alphanumeric characters without spaces.",
			IsRequired = true, Type = PlugInPropertyType.Text, Description = "Name of storage account to delete. [--name]")]
		[VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
		public string AccountName { get; set; }

		/// <summary>
		/// The resource group the storage account is under.
		/// </summary>
		[DataMember(Order = 13)]
		[PlugInProperty("Settings", "Resource Group", Order = 13, Expandable = true, IsRequired = true, Validation = PluginValidationType.Required,
			CustomValidationRegex = @"^[-\w\._\(\)]+[^\.]$", CustomValidationMessage = @" names in Azure must conform to the regular expression: ^[-\w\._\(\)]+[^\.]$",
			Type = PlugInPropertyType.Text, Description = "Name of the resource group the storage account is under. [--resource-group]")]
		[VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "False")]
		public string ResourceGroup { get; set; }

		/// <summary>
		/// A space-delimited list of resource ids for storage accounts to delete.
		/// </summary>
		[DataMember(Order = 14)]
		[PlugInProperty("Settings", "Resource ID(s)", Order = 14, Expandable = true, IsRequired = true, Type = PlugInPropertyType.Memo,
			Description = "List of resource IDs of storage accounts to delete. One ID per line. [--ids]")]
		[VisibilityRule("UseResourceIds", PlugInRuleOperator.EqualTo, "True")]
		public string[] ResourceIds { get; set; }

		#endregion // Public Properties

		#region Overridden Properties

		/// <summary>
		/// The optional subscription to be used when running commands.
		/// </summary>
		[DataMember(Order = 50)]
		[PlugInProperty("General", "Subscription", Order = 50, Expandable = true, Type = PlugInPropertyType.Text,
			Description = "Name or ID of the subscription. Leave blank for default. [--subscription]")]
		public override string Subscription { get; set; }

		#endregion // Overridden Properties

		#region Overridden Methods

		/// <summary>
		/// Get the command line to execute.
		/// </summary>
		/// <param name="context">A <see cref="Continua.Stepping.Common.IExecutionContext"/> for firing log events, etc.</param>
		/// <returns></returns>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			ProcessArguments processArguments = new ProcessArguments();
			processArguments.Add("storage", QuoteType.None, false, SecretType.None);
			processArguments.Add("account", QuoteType.None, false, SecretType.None);
			processArguments.Add("delete", QuoteType.None, false, SecretType.None);
			// --yes skips the CLI's interactive confirmation, which would otherwise block an
			// unattended build.
			processArguments.Add("--yes", QuoteType.None, false, SecretType.None);

			// Common to all commands
			this.AppendCommonArgs(processArguments, context);

			// Ids and name/resource-group are mutually exclusive; only the selected set is sent.
			if (UseResourceIds)
			{
				// Check for "Resource Id"
				var resourceIds = context.ExpandSafeStrings(this.ResourceIds, "Resource ID(s)");
				string ids = string.Empty;
				// Blank lines are skipped and each id is trimmed and followed by a space. For
				// example, "a", " ", " b " gives "a b " before the final trim.
				foreach(var id in resourceIds)
				{
					if(!String.IsNullOrWhiteSpace(id))
						ids += id.Trim() + " ";
				}

				// When every line is blank, --ids is omitted entirely instead of sent empty.
				if(!String.IsNullOrWhiteSpace(ids))
					processArguments.AddWithValue("--ids", ids.Trim(), QuoteType.None, false, SecretType.None);
			}
			else
			{
				// Check for "Account Name"
				var accountName = context.ExpandSafeString(this.AccountName, "Account Name");
				if (!String.IsNullOrWhiteSpace(accountName))
					processArguments.AddWithValue("--name", accountName.Trim(), QuoteType.DoubleQuotes, false, SecretType.None);

				// Check for "Resource Group"
				var resourceGroup = context.ExpandSafeString(this.ResourceGroup, "Resource Group");
				if (!String.IsNullOrWhiteSpace(resourceGroup))
					processArguments.AddWithValue("--resource-group", resourceGroup.Trim(), QuoteType.DoubleQuotes, false, SecretType.None);
			}
			

			return processArguments;
		}

		#endregion // Overridden Methods
	} // End class
} // End namespace
