using System;
using System.Linq;
using System.Runtime.Serialization;
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage
{
	/// <summary>
	/// Action for creating a new Azure storage account.
	/// </summary>
	[DataContract]
	[PlugIn("Deployment", "Create Azure Storage Account", IsPremium = true, DefaultInstanceName = "Create Azure Storage Account [${AccountName}]",
		HelpUrlKey = nameof(ActionResources.AzureCreateStorageAccountActionHelp), HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
	[PlugInGroupOrder("Authentication", 1)]
	[PlugInGroupOrder("Storage Account", 2)]
	[PlugInGroupOrder("Settings", 3)]
	[PlugInGroupOrder("Networking", 4)]
	[PlugInGroupOrder("Variables", 5)]
	[PlugInGroupOrder("Options", 6)]
	[PlugInGroupOrder("Environment", 7)]
	public class AzureCreateStorageAccountAction : AzureActionBase
	{
		#region Public Properties

		/// <summary>
		/// The name for the new storage account.
		/// </summary>
		[DataMember(Order = 10)]
		[PlugInProperty("Settings", "Account Name", Order = 10, Expandable = true, Validation = PluginValidationType.Required,
			CustomValidationRegex = @"^[a-z\d]+$", CustomValidationMessage = " can only contain lowercase alphanumeric characters without spaces.",
			IsRequired = true, Type = PlugInPropertyType.Text, Description = "Name for the new storage account. [--name]")]
		public string AccountName { get; set; }

		/// <summary>
		/// The resource group to create the new storage account under.
		/// </summary>
		[DataMember(Order = 11)]
		[PlugInProperty("Settings", "Resource Group", Order = 11, Expandable = true, IsRequired = true, Validation = PluginValidationType.Required,
			CustomValidationRegex = @"^[-\w\._\(\)]+[^\.]$", CustomValidationMessage = @" names in Azure must conform to the regular expression: ^[-\w\._\(\)]+[^\.]$",
			Type = PlugInPropertyType.Text, Description = "Name of the resource group to create the new storage account under. [--resource-group]")]
		public string ResourceGroup { get; set; }

		/// <summary>
		/// The kind of storage account to create.
		/// </summary>
		[DataMember(Order = 12)]
		[PlugInProperty("Settings", "Kind", Group ="Storage Account", Order = 12, Type = PlugInPropertyType.Selection,
			Default = "Storage", ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "The type of storage account. Default is 'Storage'. [--kind]")]
		public AzureStorageKind Kind { get; set; }

		/// <summary>
		/// The location to create the new storage account.
		/// </summary>
		[DataMember(Order = 13)]
		[PlugInProperty("Settings", "Location", Order = 13, Group = "Settings", Default = "Default", Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Select a global region for the new web app. [--location]")]
		public AzureLocation Location { get; set; }

		/// <summary>
		/// The custom location to create the new storage account.
		/// </summary>
		[DataMember(Order = 14)]
		[PlugInProperty("Settings", "Custom Location", Order = 14, Group = "Settings", Validation = PluginValidationType.Required, Type = PlugInPropertyType.Text)]
		[VisibilityRule("Location", PlugInRuleOperator.EqualTo, "Custom")]
		public string CustomLocation { get; set; }

		/// <summary>
		/// The access tier used for billing StandardBlob accounts.
		/// </summary>
		[DataMember(Order = 15)]
		[PlugInProperty("Settings", "Access Tier", Order = 15, Default = "Default", Group = "Settings", Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "The access tier used for billing StandardBlob accounts. [--access-tier]",
			HoverInformation = "This cannot be set for StandardLRS, StandardGRS, StandardRAGRS, or PremiumLRS account types, but is required for creation of StandardBlob accounts.")]
		public AzureAccessTier AccessTier { get; set; }

		/// <summary>
		/// Whether to generate and assign a new Storage Account Identity for this storage account, for use with key management services.
		/// </summary>
		[DataMember(Order = 16)]
		[PlugInProperty("Settings", "Assign identity", Order = 16, Group = "Storage Account", Type = PlugInPropertyType.Boolean,
			Description = "Generate and assign a new Storage Account Identity for this storage account for use with key management services like Azure KeyVault. [--assign-identity]")]
		public bool AssignIdentity { get; set; }

		/// <summary>
		/// The traffic to bypass in the new network rule to create.
		/// </summary>
		[DataMember(Order = 17)]
		[PlugInProperty("Settings", "Bypass Traffic", Order = 17, Default = "AzureServices", Group = "Networking", Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Traffic to bypass in network rule. Default is 'Azure Services'. [--bypass]")]
		public AzureBypass Bypass { get; set; }

		/// <summary>
		/// The custom domain name to assign to the storage account.
		/// </summary>
		[DataMember(Order = 18)]
		[PlugInProperty("Settings", "Custom Domain", Order = 18, Expandable = true, Group = "Networking", Type = PlugInPropertyType.Text,
			Description = "A custom domain name to assign to the storage account. [--custom-domain]")]
		public string CustomDomain { get; set; }

		/// <summary>
		///The default action to apply when no rule matches in the new network rule to create for the new storage account.
		/// </summary>
		[DataMember(Order = 19)]
		[PlugInProperty("Settings", "Default Action", Order = 19, Type = PlugInPropertyType.Selection, Default = "Allow", Group = "Networking",
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Default action to apply when no network rule matches. [--default-action]")]
		public AzureDefaultAction DefaultAction { get; set; }

		/// <summary>
		/// The storage services to apply encryption to for the new storage account.
		/// </summary>
		[DataMember(Order = 20)]
		[PlugInProperty("Settings", "Services to Encrypt", Order = 20, Type = PlugInPropertyType.MultipleSelection, Group = "Storage Account",
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Types of storage services to encrypt for this storage account. [--encryption-services]")]
		public AzureStorageServices[] EncryptionServices { get; set; }

		/// <summary>
		/// Whether to allow only HTTPS traffic to the storage service.
		/// </summary>
		[DataMember(Order = 21)]
		[PlugInProperty("Settings", "HTTPS only", Order = 21, Group ="Networking", Type = PlugInPropertyType.Boolean,
			Description = "Tick to allow only HTTPS traffic to storage service. [--https-only]")]
		public bool HttpsOnly { get; set; }

		/// <summary>
		/// The pricing tier for the new storage account.
		/// </summary>
		[DataMember(Order = 22)]
		[PlugInProperty("Settings", "Pricing Tier", Order = 22, Group = "Settings", Default = "Standard_RAGRS", Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Description = "Pricing tier for the new storage account. Default is 'Standard_RAGRS'. [--sku]")]
		public AzureStoragePricingTier Sku { get; set; }

		/// <summary>
		/// The custom pricing tier to set for the new storage account.
		/// </summary>
		[DataMember(Order = 23)]
		[PlugInProperty("Settings", "Custom Pricing Tier", Order = 23, Validation = PluginValidationType.Required, Group = "Settings", Expandable = true, Type = PlugInPropertyType.Text)]
		[VisibilityRule("Sku", PlugInRuleOperator.EqualTo, "Custom")]
		public string CustomSku { get; set; }

		/// <summary>
		/// The tags to add to the new storage account.
		/// </summary>
		[DataMember(Order = 24)]
		[PlugInProperty("Settings", "Tags", Order = 24, Group ="Settings", Expandable = true, Type = PlugInPropertyType.Text, Description = "Space-separated tags in 'key[=value]' format. [--tags]")]
		public string Tags { get; set; }

		/// <summary>
		/// The name of the build variable to set with the storage account location.
		/// </summary>
		[DataMember(Order = 25)]
		[PlugInProperty("Variables", "Location", Group = "Variables", Order = 25, Expandable = true, Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)",
			Description = "Select the name of the build variable to set with the location of the new storage account.")]
		public string LocationVariable { get; set; }

		/// <summary>
		/// The name of the build variable to set with the storage account resource group.
		/// </summary>
		[DataMember(Order = 26)]
		[PlugInProperty("Variables", "Resource Group", Group = "Variables", Order = 26, Expandable = true, Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)",
			Description = "Select the name of the build variable to set with the resource group of the new storage account.")]
		public string ResourceGroupVariable { get; set; }

		/// <summary>
		/// The name of the build variable to set with the storage account identifier.
		/// </summary>
		[DataMember(Order = 27)]
		[PlugInProperty("Variables", "Account ID", Group = "Variables", Order = 27, Expandable = true, Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)",
			Description = "Select the name of the build variable to set with the ID of the new storage account.")]
		public string AccountIdVariable { get; set; }

		/// <summary>
		/// The name of the build variable to set with the storage account sku.
		/// </summary>
		[DataMember(Order = 28)]
		[PlugInProperty("Variables", "Pricing Tier", Group = "Variables", Order = 28, Expandable = true, Type = PlugInPropertyType.Selection,
			ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)",
			Description = "Select the name of the build variable to set with the pricing tier of the new storage account.")]
		public string SkuVariable { get; set; }

		#endregion // Public Properties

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
			processArguments.Add("create", QuoteType.None, false, SecretType.None);

			// Common to all commands
			this.AppendCommonArgs(processArguments, context);

			// Check for "Account Name"
			var accountName = context.ExpandSafeString(this.AccountName, "Account Name");
			// Blank or whitespace-only names after expansion skip --name rather than passing an
			// empty value, and the CLI reports the missing argument.
			if (!String.IsNullOrWhiteSpace(accountName))
				processArguments.AddWithValue("--name", accountName.Trim(), QuoteType.DoubleQuotes, false, SecretType.None);

			// Check for "Resource Group"
			var resourceGroup = context.ExpandSafeString(this.ResourceGroup, "Resource Group");
			if (!String.IsNullOrWhiteSpace(resourceGroup))
				processArguments.AddWithValue("--resource-group", resourceGroup.Trim(), QuoteType.DoubleQuotes, false, SecretType.None);

			// Check for "Kind" (defaults to 'Storage')
			if (Kind != AzureStorageKind.Storage)
				processArguments.AddWithValue("--kind", Enum.GetName(typeof(AzureStorageKind), Kind), QuoteType.None, false, SecretType.None);

			// Check for "Location"
			if (Location != AzureLocation.Default)
			{
				// Custom takes the expanded free-text value; any other choice passes the enum
				// member name as is. A custom value that expands to blank leaves --location off,
				// so the CLI uses its own default location.
				string locationString = Location == AzureLocation.Custom ? context.ExpandSafeString(this.CustomLocation, "Custom Location") : Enum.GetName(typeof(AzureLocation), Location);
				if (!String.IsNullOrWhiteSpace(locationString))
					processArguments.AddWithValue("--location", locationString.Trim(), QuoteType.DoubleQuotes, false, SecretType.None);
			}

			// Check for "Access Tier"
			if (AccessTier != AzureAccessTier.Default)
				processArguments.AddWithValue("--access-tier", Enum.GetName(typeof(AzureAccessTier), AccessTier), QuoteType.None, false, SecretType.None);

			// Check for "Bypass"
			if(Bypass != AzureBypass.AzureServices)
				processArguments.AddWithValue("--bypass", Enum.GetName(typeof(AzureBypass), Bypass), QuoteType.None, false, SecretType.None);

			// Check for "Custom Domain"
			var customDomain = context.ExpandSafeString(this.CustomDomain, "Custom Domain");
			if (!String.IsNullOrWhiteSpace(customDomain))
				processArguments.AddWithValue("--custom-domain", customDomain.Trim(), QuoteType.DoubleQuotes, false, SecretType.None);

			// Check for "Default Action"
			if (DefaultAction != AzureDefaultAction.Allow)
				processArguments.AddWithValue("--default-action", Enum.GetName(typeof(AzureDefaultAction), DefaultAction), QuoteType.None, false, SecretType.None);

			// Check for "Encryption Services"
			if(EncryptionServices?.Length > 0)
			{
				// Selected services are joined with single spaces into one unquoted value, e.g.
				// two services become "blob file". Null or empty arrays add nothing.
				processArguments.AddWithValue("--encryption-services", String.Join(" ", EncryptionServices.Select(x => Enum.GetName(typeof(AzureStorageServices), x))), QuoteType.None, false, SecretType.None);
			}

			// Check for "Https Only"
			if (HttpsOnly)
				processArguments.Add("--https-only", QuoteType.None, false, SecretType.None);

			// Check for "Assign Identity"
			if (AssignIdentity)
				processArguments.Add("--assign-identity", QuoteType.None, false, SecretType.None);

			// Check for "Sku"
			if (Sku != AzureStoragePricingTier.Standard_RAGRS)
			{
				// Custom uses the expanded free-text tier; otherwise the enum member name is
				// passed, so member names must match the CLI's accepted sku spelling. A blank
				// custom value drops --sku.
				string skuString = Sku == AzureStoragePricingTier.Custom ? context.ExpandSafeString(this.CustomSku, "Custom Pricing Tier") : Enum.GetName(typeof(AzureStoragePricingTier), Sku);
				if (!String.IsNullOrWhiteSpace(skuString))
					processArguments.AddWithValue("--sku", skuString.Trim(), QuoteType.None, false, SecretType.None);
			}

			// Check for "Tags"
			var tags = context.ExpandSafeString(this.Tags, "Tags");
			// Tags are passed unquoted, so space-separated pairs reach the CLI as separate
			// arguments.
			if (!String.IsNullOrWhiteSpace(tags))
				processArguments.AddWithValue("--tags", tags.Trim(), QuoteType.None, false, SecretType.None);

			return processArguments;
		}

		/// <summary>
		/// Interpret the result of a Create Azure Storage Account command.
		/// </summary>
		/// <param name="context">A <see cref="Continua.Stepping.Common.IExecutionContext"/> for firing log events, etc.</param>
		/// <param name="commandName">The command name.</param>
		/// <param name="exitCode">The exit code.</param>
		/// <param name="consoleOutput">The output from console.</param>
		/// <returns>True if consoleOutput has no errors; false, otherwise.</returns>
		protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
		{
			bool interpretSuccess = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
			// JSON parsing only happens for the "main" command once the base check has passed.
			// Other commands, and failures, return the base verdict unchanged.
			if (!interpretSuccess || commandName != "main")
				return interpretSuccess;

			try
			{
				// Deserialize the response
				var json = consoleOutput.ExtractFirstJsonObject();
				// Output with no JSON object counts as a failure even though the process itself
				// succeeded, so no variables are set.
				if (json == null)
					return false;

				// The Start group must be matched by the End group below. If a JsonReaderException
				// interrupts the extraction in between, the group is left open.
				context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"), false);

				// Pull out the json values we need
				this.ExtractAndOutputJsonValue(context, json, "Access Tier", "accessTier");
				this.ExtractAndOutputJsonValue(context, json, "Creation Time", "creationTime");
				this.ExtractAndOutputJsonValue(context, json, "Custom Domain", "customDomain");
				this.ExtractAndOutputJsonValue(context, json, "Azure File AAD Integration Enabled", "enableAzureFilesAadIntegration");
				this.ExtractAndOutputJsonValue(context, json, "HTTPS Traffic Only Enabled", "enableHttpsTrafficOnly");

				this.ExtractAndOutputJsonValue(context, json, "Encryption Key Source", "encryption.keySource");
				this.ExtractAndOutputJsonValue(context, json, "Blob Encryption Services", "encryption.services");

				// Only the id, location, resource group and sku name are kept for build variables.
				// The other extracted values are only logged.
				var accountId = this.ExtractAndOutputJsonValue(context, json, "Account ID", "id");

				this.ExtractAndOutputJsonValue(context, json, "Kind", "kind");

				var location = this.ExtractAndOutputJsonValue(context, json, "Location", "location");

				this.ExtractAndOutputJsonValue(context, json, "Account Name", "name");

				this.ExtractAndOutputJsonValue(context, json, "Network Rules", "networkRuleSet");
				this.ExtractAndOutputJsonValue(context, json, "Primary Endpoints", "primaryEndpoints");
				this.ExtractAndOutputJsonValue(context, json, "Provisioning State", "provisioningState");

				var resourceGroup = this.ExtractAndOutputJsonValue(context, json, "Resource Group", "resourceGroup");

				// A dotted path reads the nested "name" inside the "sku" object, e.g.
				// "Standard_LRS" rather than the whole sku object.
				var sku = this.ExtractAndOutputJsonValue(context, json, "Pricing Tier Name", "sku.name");

				this.ExtractAndOutputJsonValue(context, json, "Tags", "tags");
				this.ExtractAndOutputJsonValue(context, json, "Type", "type");

				context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"), false);

				// Set the output variable(s)
				SetVariableValue(context, AccountIdVariable, accountId);
				SetVariableValue(context, LocationVariable, location);
				SetVariableValue(context, ResourceGroupVariable, resourceGroup);
				SetVariableValue(context, SkuVariable, sku);
			}
			catch(JsonReaderException ex)
			{
				// Only JsonReaderException is caught here; other exceptions propagate to the
				// caller.
				context.SendLogMessage(new Message(MessageStatusType.Error, "An exception occurred while parsing json in result: " + ex.Message, true), false);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Handle a line of process output as it's received.
		/// </summary>
		/// <param name="context">A <see cref="IExecutionContext" />.</param>
		/// <param name="commandName">The name of the command.</param>
		/// <param name="processOutput">The process output to handle.</param>
		/// <param name="isErrorStream">A flag indicating whether the <paramref name="processOutput" /> originated from stderr; else stdout.</param>
		/// <param name="isWarning">A flag indicating known non-error output from the process that should be logged as a warning; default is <see langword="false" />.</param>
		/// <returns>
		/// An error message or <see langword="null" />.
		/// </returns>
		protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false)
		{
			// In Standard log level, normal stdout from "main" is suppressed because it is the
			// JSON result, which is logged in a tidier form in OnInterpretResult. Errors,
			// warnings, verbose levels and other commands still go to the base handler.
			if(isErrorStream || isWarning || LogLevel != AzureLogLevel.Normal || commandName != "main")
				return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);

			// Returning null means the line raised no error.
			return null;
		}

		#endregion // Overridden Methods
	} // End class
} // End namespace
