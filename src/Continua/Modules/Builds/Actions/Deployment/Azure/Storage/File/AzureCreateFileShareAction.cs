/*
 * Creates an Azure file share by running the tokens "storage share create". The inherited storage
 * credentials come from AppendCommonArgs, followed by the share name, fail-on-exist flag, joined
 * metadata and the optional quota and timeout. The numeric settings are passed only when positive,
 * so zero leaves them to the command's defaults. For the "main" command, OnInterpretResult reads
 * the first JSON object and logs its "created" field. HandleProcessOutput suppresses the raw
 * normal output at normal log level.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.File {

  [DataContract]
  [PlugIn("Deployment", "Create Azure File Share", IsPremium = true, DefaultInstanceName = "Create Azure File Share [${FileShareName}]", HelpUrlKey = "AzureCreateFileShareActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
  [PlugInGroupOrder("Authentication", 1)]
  [PlugInGroupOrder("Storage Account", 2)]
  [PlugInGroupOrder("Settings", 3)]
  [PlugInGroupOrder("Options", 4)]
  [PlugInGroupOrder("Environment", 5)]
  public class AzureCreateFileShareAction : AzureStorageBaseAction {

    #region Plugin Properties

    /// <summary>
    /// The regex requires three or more lowercase letters, digits or hyphens, with a letter or
    /// digit at each end: "build-logs" passes, while "Logs" and "a-" fail.
    /// </summary>
    [DataMember(Order = 10)]
    [PlugInProperty("Settings", "File Share Name", Expandable = true, Validation = PluginValidationType.None, Order = 10, Description = "A name for the new file share. [--name]", Type = PlugInPropertyType.Text, IsRequired = true, CustomValidationRegex = "^[a-z\\d][a-z\\d\\-]+[a-z\\d]$", CustomValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces, and must begin and end with a letter or a number.")]
    public string FileShareName { get; set; }

    [DataMember(Order = 11)]
    [PlugInProperty("Settings", "Fail if file share already exists. [--fail-on-exist]", Order = 11, Type = PlugInPropertyType.Boolean)]
    public bool FailOnExist { get; set; }

    [DataMember(Order = 12)]
    [PlugInProperty("Settings", "MetaData", Expandable = true, Group = "Settings", Order = 12, Description = "One key=value pair per line. [--metadata]", Type = PlugInPropertyType.Memo)]
    public string[] MetaData { get; set; }

    /// <summary>
    /// The value is in gigabytes. Zero omits "--quota", and a positive value such as 5120 is passed
    /// as that plain number; the code itself does not enforce the 5120 ceiling.
    /// </summary>
    [DataMember(Order = 13)]
    [PlugInProperty("Settings", "Quota", Default = "0", Validation = PluginValidationType.PositiveIntegerOr0, Group = "Settings", UseSmallInputBox = true, Order = 13, Description = "The maximum size of the share in gigabytes. Must be less than or equal to 5TB (5120). Leave as zero to use default.<br/>[--quota]", Type = PlugInPropertyType.Numeric)]
    public int Quota { get; set; }

    [DataMember(Order = 14)]
    [PlugInProperty("Settings", "Command Timeout (in seconds)", Default = "0", Validation = PluginValidationType.PositiveIntegerOr0, Group = "Settings", UseSmallInputBox = true, Order = 14, Description = "The time in seconds to wait for the file share to be created. Leave zero to wait until complete. [--timeout]", Type = PlugInPropertyType.Numeric)]
    public int Timeout { get; set; }

    #endregion Plugin Properties

    #region Overrides of AzureCLIActionBase

    /// <summary>
    /// The three command words lead, then the common and credential arguments, then the
    /// share-specific options.
    /// </summary>
    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context) {
      var commandArgs = new ProcessArguments();

      // Command
      commandArgs.Add("storage");
      commandArgs.Add("share");
      commandArgs.Add("create");

      // Common Args
      AppendCommonArgs(commandArgs, context);


      // File Share Name
      var fileShareName = context.ExpandSafeString(FileShareName, "File Share Name");
      if (!string.IsNullOrWhiteSpace(fileShareName)) {
        commandArgs.AddWithValue("--name", fileShareName.Trim(), QuoteType.DoubleQuote);
      }


      // Fail on exist
      if (FailOnExist) {
        commandArgs.Add("--fail-on-exist");
      }

      // Meta Data
      var metadata = context.ExpandSafeStrings(MetaData, "MetaData");
      var metadataValue = string.Empty;
      // Each non-blank line is trimmed and quoted only if it contains a space, so lines the user
      // already quoted without spaces are left alone. For example, "tier=hot" and "team=qa ops"
      // join to tier=hot "team=qa ops".
      foreach (var data in metadata) {
        if (string.IsNullOrWhiteSpace(data))
          continue;
        var segment = data.Trim();
        // Only add double quotes if the value contains a space, since they may
        // have already put in their own double quotes
        if (segment.Contains(" ")) {
          segment = "\"" + segment + "\"";
        }
        // Append a space in between it
        metadataValue += segment + " ";
      }
      if (!string.IsNullOrWhiteSpace(metadataValue)) {
        // NoQuote keeps the segments as separate space-separated pairs instead of wrapping the
        // whole string in one pair of quotes.
        commandArgs.AddWithValue("--metadata", metadataValue.Trim(), QuoteType.NoQuote);
      }


      // Get the specified value
      if (Quota > 0) {
        commandArgs.AddWithValue("--quota", Quota.ToString(), QuoteType.NoQuote);
      }

      // Get the specified value
      if (Timeout > 0) {
        // Like Quota, only a positive timeout is passed, in seconds, as its plain decimal string.
        commandArgs.AddWithValue("--timeout", Timeout.ToString(), QuoteType.NoQuote);
      }

      return commandArgs;
    }

    #endregion Overrides of AzureCLIActionBase

    /// <summary> 
    /// Called when processing job result items. Handler can update job result items. 
    /// </summary> 
    protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput) {
      // A failure from the base check is returned as is, and non-"main" commands skip JSON
      // parsing.
      var success = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
      if (!success || commandName != "main") {
        return success;
      }

      try {
        // Find and extract the first json object
        var jsonObject = consoleOutput.ExtractFirstJsonObject();
        if (jsonObject == null) {
          return false;
        }

        // Output all returned values
        context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));
        ExtractAndOutputJsonValue(context, jsonObject, "Created", "created");
        context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));
      }
      catch (JsonReaderException reader) {
        // Only JSON reader errors are turned into a logged error and a false result; other
        // exception types propagate.
        context.SendLogMessage(new Message(MessageStatusType.Error, $"An exception occurred while parsing json in result: {reader.Message}", true));
        return false;
      }

      return true;
    }

    protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false) {
      // Normal output from "main" is not written at normal log level. Error and warning streams,
      // other commands and other log levels fall through to the base handler.
      if (!isErrorStream && !isWarning && LogLevel == AzureLogLevel.Normal && commandName == "main") {
        // Avoid writing whole output except on error or verbose mode
        return null;
      }
      return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
    }
  }
}
