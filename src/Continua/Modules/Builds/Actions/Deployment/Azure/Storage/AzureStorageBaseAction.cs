/*
 * Adds storage-account authentication on top of the common Azure arguments for the storage actions
 * derived from it. AppendCommonArgs chooses one of three mutually exclusive modes from two flags:
 * a connection string alone, account name plus SAS token, or account name plus account key. The
 * VisibilityRule attributes mirror that same branching, so only the fields the chosen mode reads
 * are shown. The DataMember orders 40–45 sit above the 10–14 range used by the derived actions'
 * own settings.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.Actions.Azure;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Utils;
using System.Runtime.Serialization;

namespace Continua.Modules.Builds.Actions.Deployment.Azure.Storage {
  public class AzureStorageBaseAction : AzureActionBase {

    #region Plugin Properties

    /// <summary>
    /// When true, this flag takes precedence over UseSasToken. The account name, key and token
    /// fields are then ignored, even if they hold values.
    /// </summary>
    [DataMember(Order = 40)]
    [PlugInProperty("Settings", "Use connection string", Order = 40, Group = "Storage Account", Type = PlugInPropertyType.Boolean)]
    public bool UseConnectionString { get; set; }

    [DataMember(Order = 41)]
    [PlugInProperty("Settings", "Account Name", Expandable = true, Validation = PluginValidationType.None, Order = 41, Description = "The name of your storage account. [--account-name]", Type = PlugInPropertyType.Text, IsRequired = true, Group = "Storage Account", CustomValidationRegex = "^[a-z\\d]+$", CustomValidationMessage = " can only contain lowercase alphanumeric characters without spaces.", HoverInformation = "Must be used in conjunction with either storage account key or a SAS token. If neither are present, the command will try to query the storage account key using the authenticated Azure account. If a large number of storage commands are executed the API quota may be hit.")]
    [VisibilityRule("UseConnectionString", PlugInRuleOperator.EqualTo, "False")]
    public string AccountName { get; set; }

    [DataMember(Order = 42)]
    [PlugInProperty("Settings", "Use Shared Access Signature (SAS) token", Order = 42, Group = "Storage Account", Type = PlugInPropertyType.Boolean)]
    [VisibilityRule("UseConnectionString", PlugInRuleOperator.EqualTo, "False")]
    public bool UseSasToken { get; set; }

    /// <summary>
    /// Marked required but hidden unless both flags are false, which is the only case in which
    /// AppendCommonArgs reads it.
    /// </summary>
    [DataMember(Order = 43)]
    [PlugInProperty("Settings", "Account Key", Expandable = true, Order = 43, Description = "The primary or secondary access key for your storage account. [--account-key]", Type = PlugInPropertyType.Text, IsRequired = true, Group = "Storage Account")]
    [VisibilityRule("UseConnectionString", PlugInRuleOperator.EqualTo, "False")]
    [VisibilityRule("UseSasToken", PlugInRuleOperator.EqualTo, "False")]
    public string AccountKey { get; set; }

    [DataMember(Order = 44)]
    [PlugInProperty("Settings", "SAS Token", Expandable = true, Order = 44, Description = "A Shared Access Signature token. Used in conjunction with storage account name. [--sas-token]", Type = PlugInPropertyType.Text, IsRequired = true, Group = "Storage Account")]
    [VisibilityRule("UseConnectionString", PlugInRuleOperator.EqualTo, "False")]
    [VisibilityRule("UseSasToken", PlugInRuleOperator.EqualTo, "True")]
    public string SasToken { get; set; }

    /// <summary>
    /// Read only when UseConnectionString is true; in that mode it is the sole storage credential
    /// passed.
    /// </summary>
    [DataMember(Order = 45)]
    [PlugInProperty("Settings", "Connection String", Expandable = true, Order = 45, Description = "The connection string for you storage account. [--connection-string]", Type = PlugInPropertyType.Text, IsRequired = true, Group = "Storage Account")]
    [VisibilityRule("UseConnectionString", PlugInRuleOperator.EqualTo, "True")]
    public string ConnectionString { get; set; }

    #endregion Plugin Properties

    /// <summary>
    /// The base arguments are appended first, so the storage credentials follow them on the command
    /// line.
    /// </summary>
    protected override void AppendCommonArgs(ProcessArguments commandArgs, IBuildSteppingContext context) {
      // Common Args
      base.AppendCommonArgs(commandArgs, context);

      // Mode table: UseConnectionString=true gives only "--connection-string". False with
      // UseSasToken=true gives "--account-name" and "--sas-token". False with both false gives
      // "--account-name" and "--account-key". In every mode, a value that expands to blank is left
      // out, not sent empty.
      if (this.UseConnectionString) {
        // Get the specified connection string
        var connectionString = context.ExpandSafeString(ConnectionString, "Connection String");
        if (!string.IsNullOrWhiteSpace(connectionString)) {
          commandArgs.AddWithValue("--connection-string", connectionString.Trim(), QuoteType.DoubleQuote);
        }
      }
      else {
        // Get the specified account name
        var accountName = context.ExpandSafeString(AccountName, "Account Name");
        if (!string.IsNullOrWhiteSpace(accountName)) {
          commandArgs.AddWithValue("--account-name", accountName.Trim(), QuoteType.DoubleQuote);
        }

        // The account name is added before this branch, so it travels with either the SAS token or
        // the account key.
        if (this.UseSasToken) {
          // Get the specified SAS token
          var sasToken = context.ExpandSafeString(SasToken, "SAS Token");
          if (!string.IsNullOrWhiteSpace(sasToken)) {
            commandArgs.AddWithValue("--sas-token", sasToken.Trim(), QuoteType.DoubleQuote);
          }
        }
        else {
          // Get the specified account key
          var accountKey = context.ExpandSafeString(AccountKey, "Account Key");
          if (!string.IsNullOrWhiteSpace(accountKey)) {
            commandArgs.AddWithValue("--account-key", accountKey.Trim(), QuoteType.DoubleQuote);
          }
        }
      }
    }
  }
}
