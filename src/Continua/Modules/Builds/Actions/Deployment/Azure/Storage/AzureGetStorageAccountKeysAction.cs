/*
 * Runs the command-line tokens "storage account keys list" for one storage account and copies the
 * returned keys into build variables. GetCommandLine puts the command words first, then whatever
 * AppendCommonArgs adds, then the account name and resource group. After the process exits,
 * OnInterpretResult lets the base class judge success first. For the "main" command it then parses
 * every JSON object in the console output. The first object's value goes to the primary-key
 * variable and the second to the secondary-key variable. HandleProcessOutput holds back the raw
 * "main" output at normal log level, so key values reach the log only through the Results group.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Actions.Deployment.Azure.Enums;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage {
  [DataContract]
  [PlugIn("Deployment", "Get Azure Storage Account Keys", IsPremium = true, DefaultInstanceName = "Get Azure Storage Account Keys [${AccountName}]", HelpUrlKey = "AzureGetStorageAccountKeysActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
  [PlugInGroupOrder("Authentication", 1)]
  [PlugInGroupOrder("Variables", 3)]
  [PlugInGroupOrder("Options", 4)]
  [PlugInGroupOrder("Environment", 5)]
  public class AzureGetStorageAccountKeysAction : AzureActionBase {

    #region Plugin Properties

    /// <summary>
    /// The regex accepts only lowercase letters and digits, with at least one character:
    /// "mystore01" passes, while "My-Store" fails on both the capital letter and the hyphen.
    /// </summary>
    [DataMember(Order = 10)]
    [PlugInProperty("Settings", "Account Name", Expandable = true, Validation = PluginValidationType.None, Order = 10, Description = "Name of storage account to query. [--account-name]", Type = PlugInPropertyType.Text, IsRequired = true, CustomValidationRegex = "^[a-z\\d]+$", CustomValidationMessage = " can only contain lowercase alphanumeric characters without spaces.")]
    public string AccountName { get; set; }

    /// <summary>
    /// The regex needs one or more characters from hyphen, word characters, dot, underscore or
    /// parentheses, followed by one final character that is not a dot. So "rg.prod" passes, "rg."
    /// fails, and even a single "a" fails because two characters are needed.
    /// </summary>
    [DataMember(Order = 11)]
    [PlugInProperty("Settings", "Resource Group", Expandable = true, Validation = PluginValidationType.None, Order = 11, Description = "Name of the resource group the storage account is under. [--resource-group]", Type = PlugInPropertyType.Text, IsRequired = true, CustomValidationRegex = "^[-\\w\\._\\(\\)]+[^\\.]$", CustomValidationMessage = " names in Azure must conform to the regular expression: ^[-\\w\\._\\(\\)]+[^\\.]$")]
    public string ResourceGroup { get; set; }

    /// <summary>
    /// Holds a variable name chosen from the selection list, not the key itself; the list's blank
    /// option can leave it unset.
    /// </summary>
    [DataMember(Order = 12)]
    [PlugInProperty("Variables", "Primary Key", Group = "Variables", Expandable = true, Order = 12, Description = "Select the name of the build variable to set with the value of the primary storage account key.", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)")]
    public string PrimaryKeyVariable { get; set; }

    [DataMember(Order = 13)]
    [PlugInProperty("Variables", "Secondary Key", Group = "Variables", Expandable = true, Order = 13, Description = "Select the name of the build variable to set with the value of the secondary storage account key.", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(Continua.Stepping.Variables.VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)")]
    public string SecondaryKeyVariable { get; set; }

    #endregion Plugin Properties

    #region Overrides of AzureActionBase

    /// <summary>
    /// Overridden only to attach this plug-in's serialization order and UI metadata; the getter and
    /// setter are plain auto-properties.
    /// </summary>
    [DataMember(Order = 50)]
    [PlugInProperty("General", "Subscription", Expandable = true, Order = 50, Description = "Name or ID of the subscription. Leave blank for default. [--subscription]", Type = PlugInPropertyType.Text)]
    public override string Subscription { get; set; }

    #endregion Overrides of AzureActionBase

    #region Overrides of AzureCLIActionBase

    /// <summary>
    /// The token order matters: the four command words come first, then the common arguments, then
    /// this action's own options. Each option value is expanded, trimmed and double-quoted.
    /// </summary>
    protected override ProcessArguments GetCommandLine(IBuildSteppingContext context) {
      var commandArgs = new Shared.Utils.ProcessArguments();

      // Command
      commandArgs.Add("storage");
      commandArgs.Add("account");
      commandArgs.Add("keys");
      commandArgs.Add("list");

      // Common Args
      AppendCommonArgs(commandArgs, context);


      // Get the specified value
      var accountName = context.ExpandSafeString(AccountName, "Account Name");
      // An expansion that is empty or only whitespace adds no "--account-name" at all rather than
      // an empty value.
      if (!string.IsNullOrWhiteSpace(accountName)) {
        commandArgs.AddWithValue("--account-name", accountName.Trim(), QuoteType.DoubleQuote);
      }

      // Get the specified value
      var resourceGroup = context.ExpandSafeString(ResourceGroup, "Resource Group");
      if (!string.IsNullOrWhiteSpace(resourceGroup)) {
        commandArgs.AddWithValue("--resource-group", resourceGroup.Trim(), QuoteType.DoubleQuote);
      }

      return commandArgs;
    }

    /// <summary> 
    /// Called when processing job result items. Handler can update job result items. 
    /// </summary> 
    protected override bool OnInterpretResult(IBuildSteppingContext context, string commandName, int exitCode, string consoleOutput) {
      var success = base.OnInterpretResult(context, commandName, exitCode, consoleOutput);
      // A failure from the base check is passed through unchanged, and output from any command
      // other than "main" is not parsed for keys here.
      if (!success || commandName != "main") {
        return success;
      }

      try {
        // Find and extract all json objects
        var jsonObjects = consoleOutput.ExtractAllJsonObjects();
        // A null or empty list counts as failure even though the process itself succeeded, since
        // there are no keys to store.
        if (jsonObjects == null || jsonObjects.Count < 1) {
          return false;
        }

        // Output all returned values
        context.SendLogMessage(new MessageGroup(MessageGroupType.Begin, MessageStatusType.Information, "Results"));
        // Result should be a json array with two objects, one for each key
        string primaryKey = null;
        string secondaryKey = null;
        // Position in the output decides which key is which: index 0 becomes the primary key and
        // index 1 the secondary. Any third or later object is still logged but is not stored in a
        // variable.
        for (var i = 0; i < jsonObjects.Count; i++) {
          // Extract the json object
          var jArray = jsonObjects[i];
          if (jArray == null) {
            continue;
          }

          // Output keys
          ExtractAndOutputJsonValue(context, jArray, "Key Name", "keyName");
          ExtractAndOutputJsonValue(context, jArray, "Permissions", "permissions");
          // The value returned for the "value" field is what gets stored, so a missing field
          // leaves that key as whatever this call returns.
          var keyValue = ExtractAndOutputJsonValue(context, jArray, "Value", "value");

          // Check for the primary and secondary keys
          if (i == 0)
            primaryKey = keyValue;
          else if (i == 1)
            secondaryKey = keyValue;
        }

        // Set variables
        SetVariableValue(context, PrimaryKeyVariable, primaryKey);
        // With only one object in the output, secondaryKey is still null when it is passed here.
        SetVariableValue(context, SecondaryKeyVariable, secondaryKey);
        context.SendLogMessage(new MessageGroup(MessageGroupType.End, MessageStatusType.Information, "Results"));
      }
      catch (JsonReaderException reader) {
        // Only JSON reader errors are turned into a logged error and a false result; other
        // exception types propagate to the caller.
        context.SendLogMessage(new Message(MessageStatusType.Error, $"An exception occurred while parsing json in result: {reader.Message}", true));
        return false;
      }

      return true;
    }

    protected override string HandleProcessOutput(IBuildSteppingContext context, string commandName, string processOutput, bool isErrorStream = false, bool isWarning = false) {
      // Normal stdout from "main" is dropped by returning null, because it carries the key values.
      // Errors, warnings, other commands and non-normal log levels still go through the base
      // handler.
      if (!isErrorStream && !isWarning && LogLevel == AzureLogLevel.Normal && commandName == "main") {
        // Avoid writing whole output except on error or verbose mode
        return null;
      }
      return base.HandleProcessOutput(context, commandName, processOutput, isErrorStream, isWarning);
    }


    #endregion Overrides of AzureCLIActionBase
  }
}
