/*
 * Creates a directory inside an Azure file share by running the tokens "storage directory create".
 * The inherited storage credentials come from AppendCommonArgs, followed by the name, share,
 * fail-on-exist flag, metadata and optional timeout. Validate rejects a blank directory name
 * before the base validation runs. For the "main" command, OnInterpretResult reads only the first
 * JSON object in the output and logs its "created" field inside a Results group.
 * HandleProcessOutput suppresses the raw normal output at normal log level.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage.File {


  [DataContract]
  [PlugIn("Deployment", "Create Azure Directory", IsPremium = true, DefaultInstanceName = "Create AzureDirectory [${DirectoryName}]", HelpUrlKey = "AzureCreateDirectoryActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
  [PlugInGroupOrder("Authentication", 1)]
  [PlugInGroupOrder("Storage Account", 2)]
  [PlugInGroupOrder("Settings", 3)]
  [PlugInGroupOrder("Options", 4)]
  [PlugInGroupOrder("Environment", 5)]
  public class AzureCreateDirectoryAction : AzureStorageBaseAction {
    #region Plugin Properties

    [DataMember(Order = 10)]
    [PlugInProperty("Settings", "Directory Name", Expandable = true, Order = 10, Description = "Name for the new directory. [--name]", Type = PlugInPropertyType.Text, IsRequired = true)]
    public string DirectoryName { get; set; }

    /// <summary>
    /// The regex needs at least three characters, starting and ending with a lowercase letter or
    /// digit, with hyphens allowed only inside: "my-share" passes, "-share" fails and "ab" fails.
    /// </summary>
    [DataMember(Order = 11)]
    [PlugInProperty("Settings", "File Share Name", Expandable = true, Validation = PluginValidationType.None, Order = 11, Description = "Name of the file share to create the new directory under. [ --share-name]", Type = PlugInPropertyType.Text, IsRequired = true, CustomValidationRegex = "^[a-z\\d][a-z\\d\\-]+[a-z\\d]$", CustomValidationMessage = " can only contain lowercase alphanumeric characters and hyphens without spaces, and must begin and end with a letter or a number.")]
    public string FileShareName { get; set; }

    [DataMember(Order = 12)]
    [PlugInProperty("Settings", "Fail if directory already exists. [--fail-on-exist]", Order = 12, Type = PlugInPropertyType.Boolean)]
    public bool FailOnExist { get; set; }

    [DataMember(Order = 13)]
    [PlugInProperty("Settings", "MetaData", Expandable = true, Group = "Settings", Order = 13, Description = "One key=value pair per line. [--metadata]", Type = PlugInPropertyType.Memo)]
    public string[] MetaData { get; set; }

    /// <summary>
    /// Zero means no "--timeout" is passed at all, so the command's own waiting behaviour applies.
    /// </summary>
    [DataMember(Order = 14)]
    [PlugInProperty("Settings", "Command Timeout (in seconds)", Default = "0", Validation = PluginValidationType.PositiveIntegerOr0, Group = "Settings", UseSmallInputBox = true, Order = 14, Description = "The time in seconds to wait for the directory to be created. Leave zero to wait until complete. [--timeout]", Type = PlugInPropertyType.Numeric)]
    public int Timeout { get; set; }

    #endregion Plugin Properties

    /// <summary>
    /// The command words have to come before the common and credential arguments that
    /// AppendCommonArgs adds, and this action's options follow them.
    /// </summary>
    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context) {
      var commandArgs = new ProcessArguments();

      // Command
      commandArgs.Add("storage");
      commandArgs.Add("directory");
      commandArgs.Add("create");

      // Common Args
      AppendCommonArgs(commandArgs, context);

      // Get the specified value
      var directoryName = context.ExpandSafeString(DirectoryName, "Directory Name");
      if (!string.IsNullOrWhiteSpace(directoryName)) {
        commandArgs.AddWithValue("--name", directoryName.Trim(), QuoteType.DoubleQuote);
      }

      // Get the specified value
      var shareName = context.ExpandSafeString(FileShareName, "File Share Name");
      if (!string.IsNullOrWhiteSpace(shareName)) {
        commandArgs.AddWithValue("--share-name", shareName.Trim(), QuoteType.DoubleQuote);
      }

      // Fail on exist
      if (FailOnExist) {
        commandArgs.Add("--fail-on-exist");
      }

      // Meta Data
      var metadata = context.ExpandSafeStrings(MetaData, "MetaData");
      var metadataValue = string.Empty;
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
      // The trailing space left by the loop is trimmed off, and the value is added with NoQuote so
      // the per-segment quotes stay separate arguments.
      if (!string.IsNullOrWhiteSpace(metadataValue)) {
        commandArgs.AddWithValue("--metadata", metadataValue.Trim(), QuoteType.NoQuote);
      }


      // Get the specified value
      if (Timeout > 0) {
        // Only a positive timeout is passed, written as its plain decimal string, for example 300.
        commandArgs.AddWithValue("--timeout", Timeout.ToString(), QuoteType.NoQuote);
      }

      return commandArgs;
    }

    #region Overrides of PlugInBase

    /// <summary> 
    /// Checks that all settings are entered properly. Throws exceptions when invalid. 
    /// </summary> 
    public override bool Validate(IExpansionContext context) {
      // The raw, unexpanded property is checked, so a value that is only a variable reference
      // passes this check even if it later expands to blank.
      if (string.IsNullOrWhiteSpace(DirectoryName)) {
        throw new ValidationException("The Directory Name is required!");
      }

      ExpressionUtils.ValidateExpressionPathField(DirectoryName, "Directory Name", false, true);

      // Base validation runs only after both directory-name checks have passed without throwing.
      return base.Validate(context);
    }

    #endregion Overrides of PlugInBase

    /// <summary> 
    /// Called when processing job result items. Handler can update job result items. 
    /// </summary> 
    protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput) {
      // The base check decides overall success; only a successful "main" run goes on to be parsed.
      var success = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
      if (!success || commandName != "main") {
        return success;
      }

      try {
        // Find and extract the first json object
        var jsonObject = consoleOutput.ExtractFirstJsonObject();
        // Output with no JSON object fails the action even when the exit code was accepted.
        if (jsonObject == null) {
          return false;
        }

        // Output all returned values
        context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));
        ExtractAndOutputJsonValue(context, jsonObject, "Created", "created");
        context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));
      }
      catch (JsonReaderException reader) {
        // Only JSON reader errors become a logged error with a false result; other exception types
        // propagate.
        context.SendLogMessage(new Message(MessageStatusType.Error, $"An exception occurred while parsing json in result: {reader.Message}", true));
        return false;
      }

      return true;
    }

    protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false) {
      // Returning null drops the normal stdout of "main" at normal log level, since its useful
      // part is logged through the Results group. Errors, warnings and other log levels still
      // reach the base handler.
      if (!isErrorStream && !isWarning && LogLevel == AzureLogLevel.Normal && commandName == "main") {
        // Avoid writing whole output except on error or verbose mode
        return null;
      }
      return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
    }

  }
}
