// based on information found at https://learn.microsoft.com/en-us/cli/azure/storage/blob/container?view=azure-cli-latest#az-storage-container-delete
//

#region namespaces

using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using Continua.API.PlugIns;

using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.Actions.Deployment.Azure.Storage;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;

using Newtonsoft.Json.Linq;

#endregion

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.Blob
{
	/// <summary>
	/// Class AzureDeleteStorageContainerAction. 
	/// </summary>
	/// <seealso cref="Continua.Modules.Builds.Actions.Deployment.Azure.Storage.AzureStorageBaseAction" />
	[DataContract]
	[PlugIn("Deployment", "Delete Azure Storage Container", IsPremium = true,
		DefaultInstanceName = "Delete Azure Storage Container [${ContainerName}]",
		HelpUrlKey = "AzureDeleteStorageContainerActionHelp",
		HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources"
		)]

	[PlugInGroupOrder("Authentication", 1)]
	[PlugInGroupOrder("Storage Account", 2)]
	[PlugInGroupOrder("Settings", 3)]
	[PlugInGroupOrder("Options", 4)]
	[PlugInGroupOrder("Environment", 5)]
	public class AzureDeleteStorageContainerAction : AzureStorageBaseAction
	{
		[DataMember(Order = 10)]
		[PlugInProperty("Settings", "Container Name", Order = 10, Expandable = true,
			IsRequired = true, Validation = PluginValidationType.None,
			CustomValidationRegex = @"^[a-z\d\-]+$",
			CustomValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces.",
			Type = PlugInPropertyType.Text, Description = "Name of storage container to delete. [--name]"
			)]
		public string ContainerName { get; set; }


		/// <summary>
		/// When true, the bare --fail-not-exist flag is added with no value.
		/// </summary>
		[DataMember(Order = 11)]
		[PlugInProperty("Settings", "Fail if container does not exist [--fail-not-exist]",
			Order = 11, 
			Type = PlugInPropertyType.Boolean)]
		public bool FailIfNotExisting { get; set; }


		/// <summary>
		/// The visibility rules hide the date conditions while this is true, but GetCommandLine
		/// does not check this flag, so date conditions that are already enabled are still sent.
		/// </summary>
		[DataMember(Order = 12)]
		[PlugInProperty("Settings", "Bypass immutability policy. [--bypass-immutability-policy]",
			Order = 12, Group = "Settings",
			Type = PlugInPropertyType.Boolean,
			Description = "Bypasses upcoming service behaviour that will block a container from being deleted if it has a immutability-policy."
			)]
		public bool BypassImmutabilityPolicy { get; set; }


		[DataMember(Order = 13)]
		[PlugInProperty("Settings", "Only if modified since. [--if-modified-since]",
			Order = 13, Group = "Settings",
			Type = PlugInPropertyType.Boolean,
			Description = "If specified, action only succeeds if the container has been modified since the supplied date and time."
		)]
		[VisibilityRule("BypassImmutabilityPolicy", PlugInRuleOperator.EqualTo, "False")]
		public bool IfModifiedSince { get; set; }


		/// <summary>
		/// This field is visible only when both rules hold: BypassImmutabilityPolicy is false and
		/// IfModifiedSince is true.
		/// </summary>
		[DataMember(Order = 14)]
		[PlugInProperty("Settings", "Modified Since Date Time",
			Order = 14 , Group = "Settings",
			Type = PlugInPropertyType.DateTime
		)]
		[VisibilityRule("BypassImmutabilityPolicy", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("IfModifiedSince", PlugInRuleOperator.EqualTo, "True")]
		public DateTime ModifiedSinceDateTime { get; set; }


		[DataMember(Order = 15)]
		[PlugInProperty("Settings", "Only if unmodified since. [--if-unmodified-since]",
			Order = 15, Group = "Settings",
			Type = PlugInPropertyType.Boolean,
			Description = "If specified, action only succeeds if the container has not been modified since the supplied date and time."
		)]
		[VisibilityRule("BypassImmutabilityPolicy", PlugInRuleOperator.EqualTo, "False")]
		public bool IfUnmodifiedSince { get; set; }


		[DataMember(Order = 16)]
		[PlugInProperty("Settings", "Unmodified Since Date Time", 
			Order = 16, Group = "Settings", Type = PlugInPropertyType.DateTime
		)]
		[VisibilityRule("BypassImmutabilityPolicy", PlugInRuleOperator.EqualTo, "False")]
		[VisibilityRule("IfUnmodifiedSince", PlugInRuleOperator.EqualTo, "True")]
		public DateTime UnmodifiedSinceDateTime { get; set; }


		/// <summary>
		/// Expanded and trimmed in GetCommandLine, and left out when blank.
		/// </summary>
		[DataMember(Order = 17)]
		[PlugInProperty("Settings", "Lease ID", 
			Order = 17, Group = "Settings", Expandable = true,
			Validation = PluginValidationType.None,
			PlaceHolderText = "d25ea45d-b0fe-44fd-bc25-ae1c59756c30",
			Type = PlugInPropertyType.Text, Description = "If specified, action only succeeds if the container's lease is active and matches this ID. Required if the container has an active lease. [--lease-id]"
		)]
		public string LeaseId { get; set; }


		/// <summary>
		/// Only a value greater than 0 is passed as --timeout; 0 leaves the flag off.
		/// </summary>
		[DataMember(Order = 18)]
		[PlugInProperty("Settings", "Command Timeout (in seconds)", 
			Order = 18, Group = "Settings",
			UseSmallInputBox = true, Default = "0",
			Validation = PluginValidationType.PositiveIntegerOr0,
			Type = PlugInPropertyType.Numeric,
			Description = "The time in seconds to wait for the storage container to be deleted. Leave zero to wait until complete. [--timeout]"
		)]
		public int Timeout { get; set; }


		/// <summary>
		/// Produces "storage container delete", then the shared arguments from AppendCommonArgs,
		/// then this action's options, each added only when it is set.
		/// </summary>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			var args = new ProcessArguments();

			// general az storage actions 
			args.Add("storage");

			// storage container commands container [create | delete | exists | generate-sas | 
			//                                                list | lease | metadata | policy | show] Manage blob storage containers.
			args.Add("container");

			// specific delete action 
			args.Add("delete");

			// add common args 
			AppendCommonArgs(args, context);


			// required name of storage container to delete [--name]
			string s = context.ExpandSafeString(ContainerName, "Container Name");
			// Even though the field is required, a name that expands to blank adds no --name
			// argument.
			if (!string.IsNullOrWhiteSpace(s)) args.AddWithValue("--name", s.Trim(), QuoteType.Quoted); // NOSONAR
			// Both boolean flags are sent with no value, and only when they are true.
			if (FailIfNotExisting) args.Add("--fail-not-exist");
			if (BypassImmutabilityPolicy) args.Add("--bypass-immutability-policy");

			// [--if-modified-since]
			// optional - Commence only if modified since supplied UTC datetime (d'')
			if (IfModifiedSince)
			{
				DateTime time = ModifiedSinceDateTime;
				// ToUniversalTime converts Local or Unspecified values from local time and leaves
				// Utc values as they are.
				time = time.ToUniversalTime(); // convert to UTC
				// For 2019-04-01 03:26:24 UTC this produces "2019-04-01T03:26Z", with no seconds.
				string ymd = time.ToString("yyy-MM-dd'T'HH:mm'Z'");
				args.AddWithValue("--if-modified-since", ymd, QuoteType.Quoted);
			}

			// [--if-unmodified-since]
			// optional - Commence only if unmodified since supplied UTC datetime (d'')
			if (IfUnmodifiedSince)
			{
				DateTime time = UnmodifiedSinceDateTime;
				// Same UTC conversion and minute-precision format as the modified-since block.
				time = time.ToUniversalTime(); // convert to UTC
				string ymd = time.ToString("yyy-MM-dd'T'HH:mm'Z'");
				args.AddWithValue("--if-unmodified-since", ymd, QuoteType.Quoted);
			}

			// [--lease-id]
			// Required if the container has an active lease.
			s = context.ExpandSafeString(LeaseId, "Lease ID");
			// The Lease ID is sent only when its expanded text is not blank.
			if (!string.IsNullOrWhiteSpace(s)) args.AddWithValue("--lease-id", s.Trim(), QuoteType.Quoted); // NOSONAR


			if (Timeout > 0)
			{
				args.AddWithValue("--timeout", Timeout.ToString()); // NOSONAR
			}

			return args;
		}

		/// <summary>
		/// Every successful "main" run parses its output for the "deleted" value, because this
		/// action has no batch mode. Failures and other commands return the base result.
		/// </summary>
		protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
		{
			bool result = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);

			// Bail if process had errors or not interested this command
			if (!result || commandName != "main") return result; // NOSONAR

			try
			{
				var json = consoleOutput.ExtractFirstJsonObject(); // NOSONAR
				// Output that contains no JSON object makes the step fail even when the exit code
				// was successful.
				if (json == null) return false;

				context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));
				// Logs the JSON "deleted" value as "Deleted" inside a "Results" message group.
				ExtractAndOutputJsonValue(context, json, "Deleted", "deleted");
				context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));
			}
			catch (Newtonsoft.Json.JsonReaderException ex)
			{
				// A parse error is logged as an error, and the result is false.
				context.SendLogMessage(new Message(MessageStatusType.Error, "An exception occurred while parsing json in result: " + ex.Message, true), false); // NOSONAR
				return false;
			}

			// Returning true matches result here, because a false result returned earlier.
			return true;
		}

		protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput,
			bool isErrorStream = false, bool isWarning = false)
		{
			// Error or warning output, a log level other than Normal, or a command other than
			// "main" goes to the base handler. Normal-level standard output from "main" is not
			// passed through.
			if (isErrorStream | isWarning || LogLevel != AzureLogLevel.Normal || commandName != "main") // NOSONAR
				return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);

			// ignore passthrough in normal mode and instead parse for destination only in info step
			return null;
		}
	}
}
