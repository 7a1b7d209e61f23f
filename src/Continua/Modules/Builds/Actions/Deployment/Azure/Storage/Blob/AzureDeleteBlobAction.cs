// based on information found at https://learn.microsoft.com/en-us/cli/azure/storage/blob?view=azure-cli-latest
//

#region namespaces

using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Continua.API.PlugIns;

using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.API.Common;
using Continua.Modules.Builds.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.Actions.Deployment.Azure.Storage;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Variables.Common;

using Newtonsoft.Json.Linq;

#endregion

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.Blob
{
	/// <summary>
	/// Class AzureDeleteBlobAction. 
	/// </summary>
	/// <seealso cref="Continua.Modules.Builds.Actions.Deployment.Azure.Storage.AzureStorageBaseAction" />
	[DataContract]
	[PlugIn("Deployment", "Delete Azure Blob", IsPremium = true,
		DefaultInstanceName = "Delete Azure Blob [${ToDelete}${PatternValue}]",
		HelpUrlKey = "AzureDeleteBlobActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources"
		)]

	[PlugInGroupOrder("Authentication", 1)]
	[PlugInGroupOrder("Storage Account", 2)]
	[PlugInGroupOrder("Settings", 3)]
	[PlugInGroupOrder("Conditions", 4)]
	[PlugInGroupOrder("Options", 5)]
	[PlugInGroupOrder("Environment", 6)]
	public class AzureDeleteBlobAction : AzureStorageBaseAction
	{
		// hidden prop action does every action differently
		[DataMember(Order = 10)]
		[PlugInProperty("Settings", "ToDelete", Order = 10,
			Description = "Hidden control to store action identifier.",
			Type = PlugInPropertyType.Hidden
		)]
		[ConditionalValueRule("DeleteBatch", PlugInRuleOperator.EqualTo, "True", FieldIfTrue ="ContainerName", FieldIfFalse = "BlobName")]
		public string ToDelete { get; set; }


		// hidden prop action does every action differently
		[DataMember(Order = 11)]
		[PlugInProperty("Settings", "PatternValue",
			Description = "Hidden control to store action identifier.",
			Type = PlugInPropertyType.Hidden
		)]
		[ConditionalValueRule("DeleteBatch", PlugInRuleOperator.EqualTo, "True", FieldIfTrue = "Pattern", ValueIfFalse = "")]
		public string PatternValue { get; set; }

		[DataMember(Order = 12)]
		[PlugInProperty("Settings", "Batch delete all blobs in container matching pattern", Order = 11,
			IsRequired = true, Type = PlugInPropertyType.Boolean
		)]
		public bool DeleteBatch { get; set; }


		[DataMember(Order = 13)]
		[PlugInProperty("Settings", "Blob Name", Order = 12, Expandable = true,
			IsRequired = true,
			Type = PlugInPropertyType.Text, Description = "The name of the blob to delete. [ --name]"
		)]
		[VisibilityRule("DeleteBatch", PlugInRuleOperator.EqualTo, "False")]
		public string BlobName { get; set; }


		[DataMember(Order = 14)]
		[PlugInProperty("Settings", "Container Name", Order = 13, Expandable = true,
			IsRequired = true,
			Type = PlugInPropertyType.Text, Description = "The source blob container which the blobs will be deleted from. [--container-name | --source]"
		)]
		public string ContainerName { get; set; }


		[DataMember(Order = 15)]
		[PlugInProperty("Settings", "Pattern", Order = 14, Expandable = true,
			Type = PlugInPropertyType.Text, Description = "A globbing pattern used to select blobs in the container. Leave blank to match all blobs. [--pattern]",
			HoverInformation = "The supported pattern characters are: <dl class=\"dl-horizontal\"><dt>*</dt><dd>Matches zero or more of any character.</dd><dt>?</dt><dd>Matches exactly one of any character.</dd><dt>[seq]</dt><dd>Matches one character of any of the characters within the square brackets.</dd><dt>[!seq]</dt><dd>Matches one character which is not one of the characters within the square brackets.</dd></dl>Note that matching is case-insensitive."
		)]
		[VisibilityRule("DeleteBatch", PlugInRuleOperator.EqualTo, "True")]
		public string Pattern { get; set; }


		[DataMember(Order = 16)]
		[PlugInProperty("Settings", "Snapshot", Order = 15, Group = "Settings", Expandable = true,
			PlaceHolderText = "2019-04-01T03:26:24.97Z",
			Type = PlugInPropertyType.Text, Description = "The exact snapshot date time in the format yyyy-MM-dd'T'hh:mm:ss.fffffff'Z' identifying the snapshot to delete.<br/>[--snapshot]"
		)]
		[VisibilityRule("DeleteBatch", PlugInRuleOperator.EqualTo, "False")]
		public string Snapshot { get; set; }


		[DataMember(Order = 17)]
		[PlugInProperty("Settings", "Content ETag To Allow", Order = 16, Group = "Conditions", Expandable = true,
			PlaceHolderText = "0x8D6BBF106F886B1",
			Type = PlugInPropertyType.Text, Description = "Only allow deletion of blobs with a matching ETag. [--if-match]"
		)]
		public string ContentETagToAllow { get; set; }


		[DataMember(Order = 18)]
		[PlugInProperty("Settings", "Content ETag To Disallow", Order = 17, Group = "Conditions", Expandable = true,
			PlaceHolderText = "0x8D6BBF106F886B2",
			Type = PlugInPropertyType.Text, Description = "Only allow deletion of blobs with ETags which do not match the specified value. [--if-none-match]"
		)]
		public string ContentETagToDisallow { get; set; }


		[DataMember(Order = 19)]
		[PlugInProperty("Settings", "Only if modified since", Order = 18, Group = "Conditions",
			Type = PlugInPropertyType.Boolean,
			Description = "Only allow deletion of blobs which have been modified since the specified date and time. [--if-modified-since]"
		)]
		public bool IfModifiedSince { get; set; }

		[DataMember(Order = 20)]
		[PlugInProperty("Settings", "Modified Since Date Time", Order = 19, Group = "Conditions",
			Type = PlugInPropertyType.DateTime
		)]
		[VisibilityRule("IfModifiedSince", PlugInRuleOperator.EqualTo, "True")]
		public DateTime ModifiedSinceDateTime { get; set; }


		[DataMember(Order = 21)]
		[PlugInProperty("Settings", "Only if unmodified since", Order = 20, Group = "Conditions",
			Type = PlugInPropertyType.Boolean, Description = "Only allow deletion of blobs which have NOT been modified since the specified date and time. [--if-unmodified-since]"
		)]
		public bool IfUnmodifiedSince { get; set; }


		[DataMember(Order = 22)]
		[PlugInProperty("Settings", "Unmodified Since Date Time", Order = 21, Group = "Conditions",
			Type = PlugInPropertyType.DateTime
		)]
		[VisibilityRule("IfUnmodifiedSince", PlugInRuleOperator.EqualTo, "True")]
		public DateTime UnmodifiedSinceDateTime { get; set; }


		[DataMember(Order = 23)]
		[PlugInProperty("Settings", "Lease ID", Order = 22, Expandable = true,
			Validation = PluginValidationType.None, Group = "Settings",
			PlaceHolderText = "d25ea45d-b0fe-44fd-bc25-ae1c59756c30",
			Type = PlugInPropertyType.Text, Description = "ID of a lease on the blob. Required if the blob has an active lease. [--lease-id]"
		)]
		public string LeaseId { get; set; }


		[DataMember(Order = 24)]
		[PlugInProperty("Settings", "Snapshot Deletion Option", Order = 23,
			Type = PlugInPropertyType.Selection, Group = "Settings",
			ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter),
			Description = "If the blob to delete has snapshots, you must choose whether you want to include the snapshots when deleting the blob or only delete the snapshots. [--delete-snapshots]"
		)]
		public AzureBlobSnapshotDeleteOption DeleteSnapshots { get; set; }


		[DataMember(Order = 25)]
		[PlugInProperty("Settings", "Command Timeout (in seconds)", Order = 24, Group = "Settings",
			Default = "0", UseSmallInputBox = true, Validation = PluginValidationType.PositiveIntegerOr0,
			Type = PlugInPropertyType.Numeric,
			Description = "The time in seconds to wait for the blob to be deleted. Leave zero to wait until complete. [--timeout]"
		)]
		public int Timeout { get; set; }


		/// <summary>
		/// Builds the az argument list in a fixed order: the subcommand words, then the shared
		/// arguments from AppendCommonArgs, then this action's options. Text options are expanded
		/// and trimmed, and each one is added only when it is not blank. So a Container Name of "
		/// builds " becomes --source "builds", and a whitespace-only Lease ID adds no --lease-id at
		/// all.
		/// </summary>
		protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
		{
			var args = new ProcessArguments();

			// general az storage actions 
			args.Add("storage");
			args.Add("blob");
			// The DeleteBatch switch picks the subcommand, so the command starts "storage blob
			// delete-batch" when it is true and "storage blob delete" when it is false. The same
			// switch decides which of the option blocks below is used.
			args.Add(DeleteBatch ? "delete-batch":"delete");

			// add common args 
			AppendCommonArgs(args, context);



			// Both n and s are reused scratch variables; each one holds the expanded text of
			// whichever property is being handled at that point.
			string n, s;

			if (DeleteBatch)
			{

				// [--source | --container-name]  
				// The source blob container which the blobs will be deleted from.
				s = context.ExpandSafeString(ContainerName, "Container Name");
				// In batch mode the container goes out as --source, while single-blob mode sends
				// the same ContainerName as --container-name.
				if (!string.IsNullOrWhiteSpace(s)) args.AddWithValue("--source", s.Trim(), QuoteType.Quoted); // NOSONAR

				// [--pattern]
				n = context.ExpandSafeString(Pattern, "Pattern");
				// A blank Pattern adds no --pattern; the property's description says that a blank
				// pattern matches every blob in the container.
				if (!string.IsNullOrWhiteSpace(n)) args.AddWithValue("--pattern", n.Trim(), QuoteType.Quoted); // NOSONAR
			}
			else
			{
				// [--name]
				// The name of the blob to delete.
				s = context.ExpandSafeString(BlobName, "Blob Name");
				// BlobName and Snapshot are only read in single-blob mode, so any values left in
				// them are ignored in batch mode.
				if (!string.IsNullOrWhiteSpace(s)) args.AddWithValue("--name", s.Trim(), QuoteType.Quoted); // NOSONAR

				// [--container-name | --source]  
				// The source blob container which the blobs will be deleted from.
				s = context.ExpandSafeString(ContainerName, "Container Name");
				if (!string.IsNullOrWhiteSpace(s)) args.AddWithValue("--container-name", s.Trim(), QuoteType.Quoted); // NOSONAR

				// [--snapshot]
				// The exact snapshot date time identifying the snapshot to delete.
				s = context.ExpandSafeString(Snapshot, "Snapshot");
				if (!string.IsNullOrWhiteSpace(s)) args.AddWithValue("--snapshot", s.Trim(), QuoteType.Quoted); // NOSONAR
			}

			// [--if-match] 
			// Perform the following operation only if the entity's ETag matches the specified ETag.
			s = context.ExpandSafeString(ContentETagToAllow, "Content ETag To Allow ");
			// The ETag conditions, the date conditions, LeaseId, DeleteSnapshots and Timeout are
			// added in both modes.
			if (!string.IsNullOrWhiteSpace(s)) args.AddWithValue("--if-match", s.Trim(), QuoteType.Quoted); // NOSONAR

			// [--if-none-match]
			// Perform the following operation only if the entity's ETag does not match the specified ETag.
			s = context.ExpandSafeString(ContentETagToDisallow, "Content ETag To Disallow ");
			if (!string.IsNullOrWhiteSpace(s)) args.AddWithValue("--if-none-match", s.Trim(), QuoteType.Quoted); // NOSONAR

			// [--if-modified-since]
			// optional - Commence only if modified since supplied UTC datetime (d'')
			if (IfModifiedSince)
			{
				DateTime time = ModifiedSinceDateTime;
				// ToUniversalTime shifts a Local or Unspecified DateTime from local time to UTC
				// and leaves a Utc one unchanged.
				time = time.ToUniversalTime(); // convert to UTC
				// For 2019-04-01 03:26:24 UTC this gives "2019-04-01T03:26Z". Seconds and
				// fractions of a second are not part of the format.
				string ymd = time.ToString("yyy-MM-dd'T'HH:mm'Z'");
				args.AddWithValue("--if-modified-since", ymd, QuoteType.Quoted);
			}

			// [--if-unmodified-since]
			// optional - Commence only if unmodified since supplied UTC datetime (d'')
			if (IfUnmodifiedSince)
			{
				DateTime time = UnmodifiedSinceDateTime;
				// Same conversion and format as the modified-since block above, applied to
				// UnmodifiedSinceDateTime.
				time = time.ToUniversalTime(); // convert to UTC
				string ymd = time.ToString("yyy-MM-dd'T'HH:mm'Z'");
				args.AddWithValue("--if-unmodified-since", ymd, QuoteType.Quoted);
			}

			// [--lease-id]
			// Required if the blob has an active lease.
			n = context.ExpandSafeString(LeaseId, "Lease ID");
			if (!string.IsNullOrWhiteSpace(n)) args.AddWithValue("--lease-id", n.Trim(), QuoteType.Quoted); // NOSONAR

			// [--delete-snapshots []]
			if (DeleteSnapshots != AzureBlobSnapshotDeleteOption.None)
			    args.AddWithValue("--delete-snapshots", Enum.GetName(typeof(AzureBlobSnapshotDeleteOption), DeleteSnapshots)); // NOSONAR

			// [--timeout]
			if (Timeout > 0)
			{
				// Only a positive Timeout is sent. The default of 0 leaves --timeout off.
				args.AddWithValue("--timeout", Timeout.ToString()); // NOSONAR
			}

			return args;
		}

		/// <summary>
		/// Throws ValidationException rather than returning false when BlobName fails the check.
		/// Base validation runs only after that check passes.
		/// </summary>
		public override bool Validate(IExpansionContext context)
		{
			// BlobName is checked in batch mode as well, where it is hidden. A null value is
			// treated as an empty string.
			string testable = (BlobName ?? string.Empty).Trim();
			// Values that IsExpression reports as expressions skip the relative-URI test, because
			// they are only resolved when the action runs.
			if (!testable.IsExpression() && !Uri.TryCreate(testable, UriKind.Relative, out Uri _))
			    throw new ValidationException("Blob Name contains invalid URL characters.");

			return base.Validate(context);
		}

		/// <summary>
		/// Reports the "deleted" value only for a successful single-blob delete. A failed base
		/// result, a command other than "main", or batch mode returns the base result unchanged.
		/// </summary>
		protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput)
		{
			bool result = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);

			// Bail if process had errors or not interested this command
			if (!result || commandName != "main" || DeleteBatch) return result; // NOSONAR

			try
			{
				var json = consoleOutput.ExtractFirstJsonObject(); // NOSONAR
				// If the output contains no JSON object, the step fails even though the process
				// itself succeeded.
				if (json == null) return false; ;

				context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));
				// Reads the "deleted" key from the JSON and logs it under the label "Deleted",
				// between the Begin and End messages of the "Results" group.
				ExtractAndOutputJsonValue(context, json, "Deleted", "deleted");
				context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));
			}
			catch (Newtonsoft.Json.JsonReaderException ex)
			{
				// A JSON parse error is logged as an error message, and the step result becomes
				// false.
				context.SendLogMessage(new Message(MessageStatusType.Error, "An exception occurred while parsing json in result: " + ex.Message, true), false); // NOSONAR
				return false;
			}

			// The result is always true when this line is reached, because a false result returned
			// earlier.
			return result;
		}

		/// <summary>
		/// Error and warning output, any log level other than Normal, and commands other than
		/// "main" all go to the base handler. Only the main command's normal output at Normal level
		/// returns null here.
		/// </summary>
		protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, 
			bool isErrorStream = false, bool isWarning = false)
		{
			if (isErrorStream | isWarning || LogLevel != AzureLogLevel.Normal || commandName != "main") // NOSONAR
				return base.HandleProcessOutput(context,commandName, processOutput, isErrorStream, isWarning);

			// ignore passthrough in normal mode and instead parse for destination only in info step
			return null;
		}
	}
}
