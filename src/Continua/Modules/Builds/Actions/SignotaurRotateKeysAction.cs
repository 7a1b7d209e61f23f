/*
 * Builds the command line for an external signing tool's key-rotation command as a configurable
 * build action, and keeps the API key it authenticates with stored encrypted. Attributes on the
 * properties define the editor fields, visibility rules and serialized form. Validate checks the
 * raw configuration, and GetCommandLine expands variables at build time, checks the result again
 * and emits only arguments that differ from the defaults. The plaintext key lives in _apiKey, the
 * encrypted copy lives in PrivateApiKey, and the protected-property overrides keep the two in step
 * across editing, copying and deserialization.
 */
using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Continua.Variables.Common;
using System;
using System.Runtime.Serialization;
using Alphaleonis.Win32.Filesystem;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Under DataContract only DataMember members are serialized, so _apiKey is never persisted
    /// directly. Only the masked ApiKey value and the encrypted PrivateApiKey reach storage.
    /// </summary>
    [DataContract]
    [PlugIn("Signing", "Signotaur Rotate Keys", DefaultInstanceName = "Signotaur Rotate Keys [${SignServer}]", HelpUrlKey = "SignotaurRotateKeysActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Server", 1)]
    [PlugInGroupOrder("Conditions", 2)]
    [PlugInGroupOrder("Renewal", 3)]
    [PlugInGroupOrder("Output", 4)]
    [PlugInGroupOrder("Options", 5)]
    [PlugInGroupOrder("Environment", 6)]
    [PlugInCategoryDescription("API Key", "Provide the API key for authentication. This is also the key which will be rotated.")]
    public class SignotaurRotateKeysAction : SignotaurBaseAction
    {
        /// <summary>
        /// Holds the plaintext key, null, or the not-copied marker string. Validate and
        /// UpdatePrivateProperties read this field rather than ApiKey, because the ApiKey getter
        /// hides any real key.
        /// </summary>
        private string _apiKey;

        public SignotaurRotateKeysAction()
        {
        }

        #region Key Rotation Properties

        /// <summary>
        /// The default of 7 is the value GetCommandLine treats as implied: only other values
        /// produce --overlap-days. Validate limits the value to 0 through 30.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Rotation", "Overlap Days", Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Order = 2, Default = "7", Description = "Number of days for key overlap period (0-30). [--overlap-days]",
            HoverInformation = "During the overlap period, both the old and new keys are valid.")]
        public int OverlapDays { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("Rotation", "Disable auto-revocation", Type = PlugInPropertyType.Boolean, Order = 3, Default = "False", Description = "Prevent automatic revocation of old key after overlap period. [--no-auto-revoke]", 
            HoverInformation = "If enabled, the old key will remain valid indefinitely unless manually revoked.")]
        public bool NoAutoRevoke { get; set; }

        /// <summary>
        /// A zero duration suppresses the --if-expiring-within argument entirely, so the key is
        /// rotated unconditionally.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Conditions", "If Expiring Within", Group = "Conditions", Type = PlugInPropertyType.TimeSpan, UseSmallInputBox = true, TimeSpanUnits = "Weeks,Days,Hours", Order = 4, Default = "0", Description = "Only rotate if API key expires within specified duration. Set to 0 to always rotate. [--if-expiring-within]",
            HoverInformation = "When set, the key is only rotated if it expires within the specified window. This makes it safe to run rotate-key on every build or on a schedule without generating unnecessary keys. Set to 0 to disable the check and always rotate.")]
        public TimeSpan IfExpiringWithin { get; set; }

        [DataMember(Order = 5)]
        [PlugInProperty("Conditions", "Ignore already rotated error", Group = "Conditions", Type = PlugInPropertyType.Boolean, Order = 5, Default = "False", Description = "Treat 'already rotated' error as success. [--ignore-already-rotated-error]",
            HoverInformation = "When enabled, the action will not fail if the key has already been rotated. Useful when multiple builds may attempt rotation concurrently.")]
        public bool IgnoreAlreadyRotatedError { get; set; }

        [DataMember(Order = 6)]
        [PlugInProperty("Renewal", "Renew", Group = "Renewal", Type = PlugInPropertyType.Boolean, Order = 6, Default = "False", Description = "Extend new key's expiry instead of inheriting the old key's expiry. [--renew]",
            HoverInformation = "Without renewal, the new key inherits the same expiry date as the old key — rotation alone does not extend the key's lifetime. Enable this when you want rotation to also act as a renewal.")]
        public bool Renew { get; set; }

        /// <summary>
        /// Read only when Renew is true. Zero emits a bare --renew. Any other value must lie
        /// between 1 and 365 days in Validate, so 12 hours (0.5 days) is rejected.
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("Renewal", "Renew Duration", Group = "Renewal", Type = PlugInPropertyType.TimeSpan, UseSmallInputBox = true, TimeSpanUnits = "Weeks,Days", Order = 7, Default = "0", Description = "Custom renewal duration. Set to 0 for server default (90 days). Max 365 days. [--renew <duration>]",
            HoverInformation = "When set to 0, the server applies a default of 90 days. When set to a specific duration, the new key's expiry is set to that many days from now. Maximum: 365 days.")]
        [VisibilityRule("Renew", PlugInRuleOperator.EqualTo, "True")]
        public TimeSpan RenewDuration { get; set; }

        [DataMember(Order = 8)]
        [PlugInProperty("Renewal", "Allow validity reduction", Group = "Renewal", Type = PlugInPropertyType.Boolean, Order = 8, Default = "False", Description = "Allow rotation even when renewal results in shorter validity than the current key. [--allow-validity-reduction]",
            HoverInformation = "Without this option, the server rejects a rotation if the new key would expire sooner than the old key. Enable this to allow a shorter renewal duration (e.g., renewing for 7 days when the old key still has 90 days remaining).")]
        [VisibilityRule("Renew", PlugInRuleOperator.EqualTo, "True")]
        public bool AllowValidityReduction { get; set; }

        #endregion

        #region Server Properties

        [DataMember(Order = 10)]
        [PlugInProperty("Server", "Signing Server URL", Group = "Server", Expandable = true, Order = 10, Description = "The URL of the Signotaur server that will handle the key rotation. [--sign-server]",
            HoverInformation = "<strong>Resolution priority:</strong><br/>1. This field (maps to <code>--sign-server</code>)<br/>2. <code>SIGNOTAUR_SERVER</code> environment variable<br/>3. Config file (<code>%USERPROFILE%\\.signotaur\\config.json</code>)<br/><br/>The URL must use HTTPS.",
            PlaceHolderText = "https://signserver:81")]
        public string SignServer { get; set; }

        [DataMember(Order = 11)]
        [PlugInProperty("Server", "Allow untrusted server SSL certificate", Group = "Server", Order = 11, Type = PlugInPropertyType.Boolean, Description = "Allow rotation using a Signotaur server with untrusted/invalid certificate. [--allow-untrusted]", 
            HoverInformation = "Use this option with caution, as it may expose you to security risks.", Default = "False")]
        public bool AllowUntrusted { get; set; }

        #endregion

        #region API Key Properties

        /// <summary>
        /// Selects which of the three key arguments GetCommandLine emits. For EnvironmentVariable
        /// with the default name, no key argument is emitted at all.
        /// </summary>
        [DataMember(Order = 12)]
        [PlugInProperty("API Key", "API Key Source", Group = "Server", Order = 12, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "Value", UseSmallInputBox = true,
            HoverInformation = "Value: enter the key directly (shown in command line as masked). File: read from a file (plain text or dotenv format). Environment Variable: read from an environment variable at build time.")]
        public ApiKeySource ApiKeySelection { get; set; }

        [DataMember(Order = 13)]
        [PlugInProperty("API Key", "Value", Group = "Server", Type = PlugInPropertyType.Text, Expandable = true, IsRequired = true, Order = 13, Description = "The API key for authentication with the Signotaur server. [--api-key]", PlaceHolderText = "BgUCJBm7hwXROyQ5ttN_gmmI20Iwv6jSpXYGy0Dj2uLZ5Q23c=")]
        [VisibilityRule("ApiKeySelection", PlugInRuleOperator.EqualTo, "Value")]
        public string ApiKey
        {
            // A real key is reported as a fixed row of asterisks, so the serialized ApiKey member
            // and anything else reading this property never sees the secret. Null and the
            // not-copied marker pass through unchanged.
            get
            {
                if (_apiKey != null && _apiKey != "_ʘʘ_(Not Copied)_ʘʘ_")
                    return "**********";
                return _apiKey;
            }
            // Stores whatever arrives, including the asterisk mask when a masked value is written
            // back. UpdatePrivateProperties ignores that mask, so the encrypted copy survives.
            set
            {
                _apiKey = value;
            }
        }

        /// <summary>
        /// The encrypted form of the key and the only persisted copy of the real secret.
        /// GetCommandLine decrypts it directly rather than using _apiKey.
        /// </summary>
        [DataMember(Order = 14)]
        [PrivateField]
        public string PrivateApiKey { get; set; }

        [DataMember(Order = 15)]
        [PlugInProperty("API Key", "File", Group = "Server", Expandable = true, IsRequired = true, UseFileSpecs = true, Order = 15, Description = "Path to file containing API key. Alternative to Value field. [--api-key-file]", PlaceHolderText = "$Source.MyRepository$\\signing\\api_key.txt")]
        [VisibilityRule("ApiKeySelection", PlugInRuleOperator.EqualTo, "File")]
        public string ApiKeyFile { get; set; }

        /// <summary>
        /// A name equal to the default is never emitted. Any other non-blank name is passed as
        /// --api-key-name for both the File and EnvironmentVariable sources.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("API Key", "Environment Variable Name", Group = "Server", Expandable = true, Order = 16, Default= "SIGNOTAUR_API_KEY", Description = "The variable name used when reading the API key from a dotenv-formatted API Key File, or from an environment variable. Defaults to SIGNOTAUR_API_KEY. [--api-key-name]",
            HoverInformation = "When API Key File points to a dotenv-formatted file, this specifies which variable to extract (e.g., <code>MY_SIGNING_KEY=abc...</code>). It is also the environment variable name checked as the lowest-priority API key source.")]
        [VisibilityRule("ApiKeySelection", PlugInRuleOperator.NotEqualTo, "Value")]
        public string ApiKeyName { get; set; }

        #endregion

        #region Output Properties

        /// <summary>
        /// Chooses which single output argument GetCommandLine adds. A blank value for the chosen
        /// destination produces no output argument.
        /// </summary>
        [DataMember(Order = 29)]
        [PlugInProperty("Output", "Output Destination", Group = "Output", Order = 29, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Default = "SetVariable", UseSmallInputBox = true, Description = "Choose where to write the new API key after rotation.",
            HoverInformation = "Set Variable: set a Continua CI variable with the new key via service messages. Key File: write to a plain text file. Environment File: write in dotenv format. Custom Output Template: emit to stdout using a custom format string. Log Output: key is displayed in the build log (not recommended for CI — the key is visible in the log).")]
        public KeyOutputMode OutputSelection { get; set; }

        [DataMember(Order = 30)]
        [PlugInProperty("Output", "Key File", Group = "Output", Expandable = true, IsRequired = true, Order = 30, Description = "Write new API key to plain text file. [--write-key-file]", PlaceHolderText = "$Workspace$\\signing\\api_key.txt")]
        [VisibilityRule("OutputSelection", PlugInRuleOperator.EqualTo, "WriteToKeyFile")]
        public string WriteKeyFile { get; set; }

        [DataMember(Order = 31)]
        [PlugInProperty("Output", "Environment File", Group = "Output", Expandable = true, IsRequired = true, Order = 31, Description = "Write new API key to dotenv file. [--write-env-file]", 
            HoverInformation = "The key will be written as <varName>=<key> in dotenv format.", PlaceHolderText = "$Workspace$\\.env")]
        [VisibilityRule("OutputSelection", PlugInRuleOperator.EqualTo, "WriteToEnvironmentFile")]
        public string WriteEnvFile { get; set; }

        [DataMember(Order = 32)]
        [PlugInProperty("Output", "Environment Variable Name", Group = "Output", Expandable = true, Order = 32, Default = "SIGNOTAUR_API_KEY", Description = "Variable name for dotenv file. [--write-env-var-name]", 
            HoverInformation = "Used when writing to environment file. Default is SIGNOTAUR_API_KEY.")]
        [VisibilityRule("OutputSelection", PlugInRuleOperator.EqualTo, "WriteToEnvironmentFile")]
        public string WriteEnvVarName { get; set; }

        [DataMember(Order = 33)]
        [PlugInProperty("Output", "Custom Output Template", Group = "Output", Expandable = true, IsRequired = true, Order = 33, Description = "A custom output template for emitting the new key to stdout. [--emit-secret]", 
            HoverInformation = "Formats: 'continua:serverVar=NAME' or 'template:{{secret}}-{{keyId}}'", PlaceHolderText = "template:{{secret}}")]
        [VisibilityRule("OutputSelection", PlugInRuleOperator.EqualTo, "CustomOutputTemplate")]
        public string CustomOutputTemplate { get; set; }

        /// <summary>
        /// Only ServerVariable maps to the serverVar prefix in GetCommandLine. Every other scope
        /// value produces the buildVar prefix.
        /// </summary>
        [DataMember(Order = 34)]
        [PlugInProperty("Output", "Set", Group = "Output", Order = 34, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), ValueOptionsGetterExcludeDisplayNames = "Server variable and overwrite build variable with result", Default = "ServerVariable", UseSmallInputBox = true,
            Description = "Choose whether to set the configuration/project/application variable on the server or the build variable on the agent.",
            HoverInformation = "Build variable: sets the variable for the current build only. Server variable: updates the underlying configuration, project or application variable on the server (persists across builds).<br/><br/><b>Note</b> that updating the server variable may cause unexpected concurrency issues if more than one build is running.")]
        [VisibilityRule("OutputSelection", PlugInRuleOperator.EqualTo, "SetVariable")]
        public SetVariableScope VariableScope { get; set; }

        [DataMember(Order = 35)]
        [PlugInProperty("Output", "Variable", Group = "Output", Order = 35, Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameTypeValueOptionsGetter), IsRequired = true, UseSmallInputBox = true,
            Description = "Select the variable to store the new API key in after rotation.",
            HoverInformation = "Select a variable to receive the new API key value. The action will emit the key using Continua CI service messages.")]
        [VisibilityRule("OutputSelection", PlugInRuleOperator.EqualTo, "SetVariable")]
        public string Variable { get; set; }

        #endregion

        #region Options Properties

        [DataMember(Order = 55)]
        [PlugInProperty("Options", "Verbose logging", Group = "Options", Order = 55, Type = PlugInPropertyType.Boolean, Description = "Log detailed output of the rotation process. [--verbose]", Default = "False")]
        public bool Verbose { get; set; }

        #endregion

        /// <summary>
        /// Runs the tool from its own folder when the inherited executable path is known. For
        /// example, C:\tools\x.exe gives C:\tools. Otherwise it falls back to the workspace.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            string executablePath = GetExecutablePath(context);

            if (!string.IsNullOrWhiteSpace(executablePath))
            {
                return Path.GetDirectoryName(executablePath);
            }

            return context.GetWorkspacePath();
        }

        /// <summary>
        /// Works in three phases. It expands all fields, rejects bad server or key-file input, and
        /// then rejects a missing key for the chosen source. Arguments are appended in a fixed
        /// order: subcommand, server, key source, rotation options, output, untrusted flag,
        /// inherited common arguments, verbose.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            // Errors are collected instead of thrown at once, so every problem in a phase is
            // logged before the ValidationException.
            var haveError = false;
            var arguments = new ProcessArguments(" ");

            MaskedString maskedApiKey = null;
            string resolvedSignServer = null;
            string resolvedApiKeyFile = null;
            string resolvedApiKeyName = null;
            string resolvedWriteKeyFile = null;
            string resolvedWriteEnvFile = null;
            string resolvedEnvVarName = null;
            string resolvedOutputTemplate = null;
            string resolvedVariable = null;

            // The first failing expansion aborts the rest of the block. Later resolved fields stay
            // null, and the checks below then report them as missing.
            try
            {
                resolvedSignServer = context.ExpandSafeString(SignServer, "Signing Server URL");

                // Decrypt, unlike TryDecrypt in SetProtectedProperties, lets a decryption failure
                // fall into the catch below, where it is logged as an error.
                string decryptedApiKey = PrivateApiKey?.Decrypt();
                if (!string.IsNullOrWhiteSpace(decryptedApiKey))
                {
                    // The masked result carries both the real Value and a MaskedValue. It stays
                    // null when the decrypted key is blank, which the Value case later reports as
                    // missing.
                    maskedApiKey = context.ExpandStringWithMask(decryptedApiKey, "API Key");
                }

                // Blank paths become empty strings without anchoring. Non-blank paths are expanded
                // and then anchored to the workspace, so relative paths resolve there.
                resolvedApiKeyFile = string.IsNullOrWhiteSpace(ApiKeyFile) ? string.Empty : context.AnchorPathToWorkspace(context.ExpandSafeString(ApiKeyFile, "API Key File"));
                resolvedApiKeyName = context.ExpandSafeString(ApiKeyName, "API Key Environment Variable Name");
                resolvedWriteKeyFile = string.IsNullOrWhiteSpace(WriteKeyFile) ? string.Empty : context.AnchorPathToWorkspace(context.ExpandSafeString(WriteKeyFile, "Write Key File"));
                resolvedWriteEnvFile = string.IsNullOrWhiteSpace(WriteEnvFile) ? string.Empty : context.AnchorPathToWorkspace(context.ExpandSafeString(WriteEnvFile, "Write Env File"));
                resolvedEnvVarName = context.ExpandSafeString(WriteEnvVarName, "Environment Variable Name");
                resolvedOutputTemplate = context.ExpandSafeString(CustomOutputTemplate, "Custom Output Template");
                resolvedVariable = context.ExpandSafeString(Variable, "Variable");
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message));
                haveError = true;
            }

            // The server is expanded first, so if its expansion threw, it is still null here and
            // is reported as required.
            if (string.IsNullOrWhiteSpace(resolvedSignServer))
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "Signing Server URL is required"));
                haveError = true;
            }
            else
            {
                Uri parsedUri;
                if (!Uri.TryCreate(resolvedSignServer, UriKind.Absolute, out parsedUri) || parsedUri == null)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Signing Server URL is invalid"));
                    haveError = true;
                }
                else if (!string.Equals(parsedUri.Scheme, Uri.UriSchemeHttps, StringComparison.InvariantCultureIgnoreCase))
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, "Signing Server URL must be https"));
                    haveError = true;
                }
            }

            // Checked whenever a key file path is present, whichever key source is selected.
            if (!string.IsNullOrWhiteSpace(resolvedApiKeyFile) && !File.Exists(resolvedApiKeyFile))
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "API Key File does not exist"));
                haveError = true;
            }

            // Throwing here guarantees resolvedSignServer is non-blank before Trim is called on it
            // below.
            if (haveError)
                throw new ValidationException("One or more required fields are missing or invalid");

            // The subcommand must come first, ahead of all options.
            arguments.Add("rotate-key");
            arguments.AddWithValue("--sign-server", resolvedSignServer.Trim());

            switch (ApiKeySelection)
            {
                case ApiKeySource.Value:
                    if (string.IsNullOrWhiteSpace(maskedApiKey?.Value))
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error, "API Key is required when API Key Source is Value"));
                        haveError = true;
                    }
                    else
                    {
                        // The real value goes to the process, while the masked value is what the
                        // displayed command line shows.
                        arguments.AddWithValue("--api-key", maskedApiKey.Value.Trim(), QuoteType.Double, false, SecretType.None, maskedApiKey.MaskedValue);
                    }
                    break;

                case ApiKeySource.File:
                    if (string.IsNullOrWhiteSpace(resolvedApiKeyFile))
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error, "API Key File is required when API Key Source is File"));
                        haveError = true;
                    }
                    else
                    {
                        if (!string.IsNullOrWhiteSpace(resolvedApiKeyFile))
                        {
                            arguments.AddWithValue("--api-key-file", resolvedApiKeyFile.Trim(), QuoteType.AutomaticallyIfRequired);
                        }
                        // The default variable name is left out because it matches the default the
                        // property's description states.
                        if (!string.IsNullOrWhiteSpace(resolvedApiKeyName) && resolvedApiKeyName != "SIGNOTAUR_API_KEY")
                        {
                            arguments.AddWithValue("--api-key-name", resolvedApiKeyName.Trim(), QuoteType.AutomaticallyIfRequired);
                        }
                    }
                    break;

                // This source has no error path. With a default or blank name, no key argument is
                // added.
                case ApiKeySource.EnvironmentVariable:
                    if (!string.IsNullOrWhiteSpace(resolvedApiKeyName) && resolvedApiKeyName != "SIGNOTAUR_API_KEY")
                    {
                        arguments.AddWithValue("--api-key-name", resolvedApiKeyName.Trim(), QuoteType.AutomaticallyIfRequired);
                    }
                    break;
            }

            // Key-source errors are only reached once the server and key-file checks pass, so the
            // two groups are reported on separate runs.
            if (haveError)
                throw new ValidationException("One or more required fields are missing or invalid");

            // Only a non-default overlap is sent. For example, 0 emits --overlap-days with "0".
            if (OverlapDays != 7)
            {
                arguments.AddWithValue("--overlap-days", OverlapDays.ToString());
            }

            if (NoAutoRevoke)
            {
                arguments.Add("--no-auto-revoke");
            }

            if (IgnoreAlreadyRotatedError)
            {
                arguments.Add("--ignore-already-rotated-error");
            }

            // The inherited FormatDurationArg turns the TimeSpan into the argument text.
            if (IfExpiringWithin != TimeSpan.Zero)
            {
                var ifExpiringArg = FormatDurationArg(IfExpiringWithin);
                arguments.AddWithValue("--if-expiring-within", ifExpiringArg);
            }

            // AllowValidityReduction is emitted only alongside --renew and is ignored when Renew
            // is false.
            if (Renew)
            {
                if (RenewDuration != TimeSpan.Zero)
                {
                    var renewArg = FormatDurationArg(RenewDuration);
                    arguments.AddWithValue("--renew", renewArg);
                }
                else
                {
                    arguments.Add("--renew");
                }

                if (AllowValidityReduction)
                {
                    arguments.Add("--allow-validity-reduction");
                }
            }

            // Each destination emits nothing when its resolved value is blank. Blank values are
            // rejected earlier, in Validate.
            switch (OutputSelection)
            {
                case KeyOutputMode.WriteToKeyFile:
                    if (!string.IsNullOrWhiteSpace(resolvedWriteKeyFile))
                    {
                        arguments.AddWithValue("--write-key-file", resolvedWriteKeyFile.Trim(), QuoteType.AutomaticallyIfRequired);
                    }
                    break;

                case KeyOutputMode.WriteToEnvironmentFile:
                    if (!string.IsNullOrWhiteSpace(resolvedWriteEnvFile))
                    {
                        arguments.AddWithValue("--write-env-file", resolvedWriteEnvFile.Trim(), QuoteType.AutomaticallyIfRequired);
                        if (!string.IsNullOrWhiteSpace(resolvedEnvVarName) && resolvedEnvVarName != "SIGNOTAUR_API_KEY")
                        {
                            arguments.AddWithValue("--write-env-var-name", resolvedEnvVarName.Trim(), QuoteType.AutomaticallyIfRequired);
                        }
                    }
                    break;

                case KeyOutputMode.SetVariable:
                    if (!string.IsNullOrWhiteSpace(resolvedVariable))
                    {
                        // For example, Variable "MyKey" with ServerVariable scope emits
                        // --emit-secret with continua:serverVar=MyKey.
                        var prefix = VariableScope == SetVariableScope.ServerVariable ? "continua:serverVar" : "continua:buildVar";
                        arguments.AddWithValue("--emit-secret", $"{prefix}={resolvedVariable.Trim()}", QuoteType.AutomaticallyIfRequired);
                    }
                    break;

                case KeyOutputMode.CustomOutputTemplate:
                    if (!string.IsNullOrWhiteSpace(resolvedOutputTemplate))
                    {
                        arguments.AddWithValue("--emit-secret", resolvedOutputTemplate.Trim(), QuoteType.AutomaticallyIfRequired);
                    }
                    break;
            }

            if (AllowUntrusted)
            {
                arguments.Add("--allow-untrusted");
            }

            // Inherited common arguments go after all rotation and output options, with --verbose
            // last.
            AddCommonArguments(arguments, context);

            if (Verbose)
            {
                arguments.Add("--verbose");
            }
            
            return arguments;
        }

        /// <summary>
        /// Checks the unexpanded configuration and throws on the first problem found, unlike
        /// GetCommandLine, which logs several. It ends with the base class checks.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (string.IsNullOrWhiteSpace(SignServer))
            {
                throw new ValidationException("Signing Server URL is required");
            }

            switch (ApiKeySelection)
            {
                case ApiKeySource.Value:
                    // Tests _apiKey because the ApiKey getter would return asterisks for any real
                    // key. The not-copied marker counts as no key.
                    if (_apiKey == null || string.IsNullOrWhiteSpace(_apiKey) || _apiKey == "_ʘʘ_(Not Copied)_ʘʘ_")
                    {
                        throw new ValidationException("Value is required when API Key Source is Value");
                    }
                    break;

                // The EnvironmentVariable source has no required field here.
                case ApiKeySource.File:
                    if (string.IsNullOrWhiteSpace(ApiKeyFile))
                    {
                        throw new ValidationException("File is required when API Key Source is File");
                    }
                    // The path is checked as an expression field before any expansion happens.
                    ExpressionUtils.ValidateExpressionPathField(ApiKeyFile, "File");
                    break;
            }

            // Matches the 0 to 30 range given in the editor description.
            if (OverlapDays < 0 || OverlapDays > 30)
            {
                throw new ValidationException("Overlap Days must be between 0 and 30");
            }

            // For example, 2 weeks is 14 days and passes, while 400 days exceeds the 365-day
            // limit. A zero duration skips both checks and uses the server default.
            if (Renew && RenewDuration != TimeSpan.Zero)
            {
                if (RenewDuration.TotalDays < 1)
                {
                    throw new ValidationException("Renew Duration must be at least 1 day");
                }
                if (RenewDuration.TotalDays > 365)
                {
                    throw new ValidationException("Renew Duration cannot exceed 365 days");
                }
            }

            // Only the field belonging to the selected destination is required. The other
            // destination fields may stay blank.
            switch (OutputSelection)
            {
                case KeyOutputMode.WriteToKeyFile:
                    if (string.IsNullOrWhiteSpace(WriteKeyFile))
                    {
                        throw new ValidationException("Write Key to File is required when Output Destination is Key File");
                    }
                    ExpressionUtils.ValidateExpressionPathField(WriteKeyFile, "Write Key File");
                    break;

                case KeyOutputMode.WriteToEnvironmentFile:
                    if (string.IsNullOrWhiteSpace(WriteEnvFile))
                    {
                        throw new ValidationException("Write to Environment File is required when Output Destination is Environment File");
                    }
                    ExpressionUtils.ValidateExpressionPathField(WriteEnvFile, "Write Env File");
                    break;

                case KeyOutputMode.SetVariable:
                    if (string.IsNullOrWhiteSpace(Variable))
                    {
                        throw new ValidationException("Variable is required when Output Destination is Set Variable");
                    }
                    break;

                case KeyOutputMode.CustomOutputTemplate:
                    if (string.IsNullOrWhiteSpace(CustomOutputTemplate))
                    {
                        throw new ValidationException("Custom Output Template is required when Output Destination is Custom Output Template");
                    }
                    break;
            }

            return base.Validate(context);
        }

        /// <summary>
        /// Refills the plaintext field from the encrypted copy. TryDecrypt is used, so a bad stored
        /// value does not throw here.
        /// </summary>
        public override void SetProtectedProperties()
        {
            _apiKey = PrivateApiKey?.TryDecrypt();
        }

        /// <summary>
        /// Re-encrypts only a genuine key. Null, the asterisk mask or the not-copied marker leave
        /// PrivateApiKey untouched, so a masked round trip never overwrites the stored secret with
        /// asterisks.
        /// </summary>
        public override void UpdatePrivateProperties()
        {
            if (_apiKey != null && _apiKey != "**********" && _apiKey != "_ʘʘ_(Not Copied)_ʘʘ_")
                PrivateApiKey = _apiKey.Encrypt();
        }

        /// <summary>
        /// A request for ApiKey by name, in any letter case, returns the encrypted copy, never
        /// plaintext.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(ApiKey), StringComparison.OrdinalIgnoreCase))
            {
                value = PrivateApiKey;
                return true;
            }
            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Writes the encrypted copy directly and leaves _apiKey unchanged until
        /// SetProtectedProperties runs. The not-copied marker is refused with false, so the
        /// existing key is kept.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(ApiKey), StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                    return false;
                PrivateApiKey = value.Encrypt();
                return true;
            }
            return base.SetProtectedPropertyValue(propertyName, value);
        }

        /// <summary>
        /// After deserialization _apiKey holds whatever the ApiKey member carried. A stored mask is
        /// ignored, while a plaintext key is encrypted into PrivateApiKey.
        /// </summary>
        public override void OnDeserialized()
        {
            UpdatePrivateProperties();
        }
    }
}
