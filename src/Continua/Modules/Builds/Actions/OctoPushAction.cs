/*
 * Builds the Octopus CLI push command line from this action's settings, and stores three secrets
 * (API key, password, proxy password) in two forms. Each secret has a display property whose
 * getter returns a fixed asterisk mask once set, and a Private* data member holding the value
 * passed through Encrypt. SetProtectedProperties fills the plain backing fields from the Private*
 * members via TryDecrypt. UpdatePrivateProperties, also run by OnDeserialized, writes plain
 * backing values back through Encrypt. Validate checks required fields and expression syntax.
 * GetCommandLine expands each setting through the stepping context and adds only the options that
 * differ from their defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

using Continua.API.PlugIns;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Build Action to push packages to the Octopus server.
    /// Maps to 'push' command 
    /// https://octopus.com/docs/api-and-integration/octopus.net/commands/push
    /// </summary>
    [DataContract]
    [PlugIn("Package Managers", "Octo Push", DefaultInstanceName = "Octo Push [${PackageFiles}]", HelpUrlKey = "OctoPushActionHelp", HelpUrlResource = "Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Credentials", 1)]
    [PlugInGroupOrder("Options", 2)]
    [PlugInGroupOrder("Environment", 3)]
    public class OctoPushAction : OctoActionBase
    {
        /// <summary>
        /// Provide one or more package files (NuGet .nupkg or Zip)<b>[--package]</b>
        /// </summary>
        [DataMember(Order = 1)]
        [PlugInProperty("Settings", "Package Files", Order = 1, IsRequired = true, Type = PlugInPropertyType.Memo, Size = 4, Expandable = true,
            Patternable = true, Description = "One or more package files to push. Relative to the working folder. [--package]", PlaceHolderText = "$Workspace$\\packages\\project*.zip")]
        public string[] PackageFiles { get; set; }

        /// <summary>
        /// OctoCLI working folder relative to the workspace root
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("Settings", "Working Folder", Order = 2, Type = PlugInPropertyType.Text, Expandable = true,
            Description = "The base folder for running command line. If left empty, it will default to the workspace folder.", PlaceHolderText = @"$Workspace$\package")]
        public string WorkingFolder { get; set; }

        /// <summary>
        /// Required by Validate, which also checks that it expands to an absolute URL;
        /// GetCommandLine expands it and passes it, always quoted, as --server.
        /// </summary>
        [DataMember(Order = 3)]
        [PlugInProperty("Settings", "Octopus Server", Order = 3, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Expandable = true, IsRequired = true,
            Description = "The base URL for the Octopus Server. [--server]", PlaceHolderText = "http://your-octopus/")]
        public string ServerUrl { get; set; }

        /// <summary>
        /// Optional; when not blank it must be an absolute URL, and it is passed as --proxy
        /// independently of the proxy credentials.
        /// </summary>
        [DataMember(Order = 4)]
        [PlugInProperty("Settings", "Proxy Server", Order = 4, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Expandable = true,
            Description = "The URL of a proxy server to use when connecting to the server. [--proxy]")]
        public string ProxyServer { get; set; }

        /// <summary>
        /// Deprecated in favour of OverwriteMode
        /// </summary>
        [DataMember(Order = 5)]
        public bool? ReplaceExisting { get; set; }

        /// <summary>
        /// Determines the behavior if the package already exists in the repository. [--overwrite-mode]
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("Options", "Overwrite mode", Type = PlugInPropertyType.Selection, Order = 5, UseSmallInputBox = true, Default = "FailIfExists",
            Description = "Determines the behavior if the package already exists in the repository. [--overwrite-mode]",
            ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public OctoOverwriteMode OverwriteMode
        {
            // Reading the mode migrates the legacy nullable flag: true maps to OverwriteExisting
            // and false to FailIfExists, then the flag is set to null so later reads and
            // serialisation rely only on the backing field. When the flag is already null, the
            // stored mode is returned unchanged.
            get
            {
                // Backwards compatibility
                if (ReplaceExisting.HasValue)
                {
                    _overwriteMode = ReplaceExisting.Value ? OctoOverwriteMode.OverwriteExisting : OctoOverwriteMode.FailIfExists;

                    // Clear the ReplaceExisting property so that we don't retain backwards compat state
                    ReplaceExisting = null;
                }
                return _overwriteMode;
            }
            // Setting the mode does not clear ReplaceExisting, so a non-null legacy flag still
            // replaces this value on the next read.
            set { _overwriteMode = value; }
        }
        private OctoOverwriteMode _overwriteMode;

        /// <summary>
        /// Plain backing value for APIKey, filled by the setter or by SetProtectedProperties;
        /// UpdatePrivateProperties encrypts it into PrivateAPIKey.
        /// </summary>
        string _apikey = null;
        [DataMember(Order = 7)]
        [PlugInProperty("Credentials", "API Key", Order = 1, Type = PlugInPropertyType.Password, Group = "Credentials",
            Expandable = true, Description = "The API key for the Octopus server. Get this from the user profile page. " +
            "You must provide either an API Key or a Username and Password. If the guest account is enabled, a key of API-GUEST can be used. [--apiKey]", PlaceHolderText = "API-ABCDEF012345ABCDEF1234567")]
        public string APIKey
        {
            // Null and the not-copied marker are returned as they are, so callers can tell unset
            // from not copied. Any other value, including an empty string, reads as ten asterisks,
            // so this getter never returns the stored key.
            get { return _apikey == null || _apikey == "_ʘʘ_(Not Copied)_ʘʘ_" ? _apikey : "**********"; }
            // Assigning the mask back stores it here, but UpdatePrivateProperties skips the mask,
            // so PrivateAPIKey keeps its previous value.
            set { _apikey = value; }
        }

        /// <summary>
        /// Encrypted API key. GetCommandLine decrypts and expands it, and GetEncryptedPropertyValue
        /// returns it for the name APIKey.
        /// </summary>
        [DataMember(Order = 8)]
        [PrivateField]
        public string PrivateAPIKey { get; set; }

        /// <summary>
        /// Passed as --user whenever it is not blank; a password is only added when this is set.
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("Credentials", "Username", Group = "Credentials", Order = 2,
            Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Expandable = true, IsUserNameField = true,
            Description = "Username to use when authenticating with the server. You must provide either an API Key or a Username and Password. [--user]")]
        public string Username { get; set; }


        /// <summary>
        /// Plain backing value for Password, handled exactly like the API key field.
        /// </summary>
        string _password = null;
        [DataMember(Order = 10)]
        [PlugInProperty("Credentials", "Password", Group = "Credentials", Order = 3, Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true,
            Expandable = true, Description = "The password to use when authenticating with the server. Get this from the user profile page. You must provide either an API Key or a Username and Password. [--pass]")]
        public string Password
        {
            // Same masking rule as APIKey: only null or the not-copied marker are returned
            // unmasked.
            get { return _password == null || _password == "_ʘʘ_(Not Copied)_ʘʘ_" ? _password : "**********"; }
            set { _password = value; }
        }

        /// <summary>
        /// Encrypted password, read by GetCommandLine only when Username is also set.
        /// </summary>
        [DataMember(Order = 11)]
        [PrivateField]
        public string PrivatePassword { get; set; }


        /// <summary>
        /// Plain backing value for ProxyPassword, declared ahead of ProxyUser but used only by the
        /// ProxyPassword property and the encryption methods.
        /// </summary>
        string _proxyPassword = null;
        [DataMember(Order = 12)]
        [PlugInProperty("Options", "Proxy User", Order = 4, Validation = PluginValidationType.None, Type = PlugInPropertyType.Text, Expandable = true, IsUserNameField = true,
            Description = "The username for the proxy server. [--proxyUser]", Group = "Credentials")]
        public string ProxyUser { get; set; }

        /// <summary>
        /// Displayed in the Credentials group like the other secrets, with masking that matches
        /// APIKey.
        /// </summary>
        [DataMember(Order = 13)]
        [PlugInProperty("Options", "Proxy Password", Order = 5, Validation = PluginValidationType.None, Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true,
            Expandable = true,
            Description = "The password for the proxy server. If both the username and password are omitted and proxyAddress is specified, the default Agent credentials are used. [--proxyPass]", Group = "Credentials")]
        public string ProxyPassword
        {
            // Null or the not-copied marker pass through; anything else reads as the mask.
            get { return _proxyPassword == null || _proxyPassword == "_ʘʘ_(Not Copied)_ʘʘ_" ? _proxyPassword : "**********"; }
            set { _proxyPassword = value; }
        }

        /// <summary>
        /// Encrypted proxy password, added as --proxyPass regardless of whether ProxyUser is set.
        /// </summary>
        [DataMember(Order = 14)]
        [PrivateField]
        public string PrivateProxyPassword { get; set; }


        /// <summary>
        /// Text file of default values
        /// <b>[--configFile]</b> 
        /// </summary>
        [DataMember(Order = 15)]
        [PlugInProperty("Options", "Configuration File", Group = "Options", Order = 1, Type = PlugInPropertyType.Text, UseFileSpecs = true, FileSpecs = "txt", Expandable = true,
            Description = "Text file of default values, with one 'key = value' per line. [--configFile]")]
        public string ConfigurationFile { get; set; }

        /// <summary>
        /// When not blank, it is expanded and passed as --space; otherwise no space option is sent.
        /// </summary>
        [DataMember(Order = 16)]
        [PlugInProperty("Options", "Space", Order = 2, Group = "Options", Type = PlugInPropertyType.Text, Expandable = true,
            Description = "The name or ID of a space within\twhich this command will be executed. The default space will be used if it is omitted. [--space]")]
        public string Space { get; set; }

        /// <summary>
        /// When true, adds the bare --ignoreSslErrors flag.
        /// </summary>
        [DataMember(Order = 17)]
        [PlugInProperty("Options", "Ignore SSL certificate errors", Order = 3, Type = PlugInPropertyType.Boolean,
            Description = "Tick this if your Octopus server uses HTTPS but the certificate is not trusted on this machine. Any certificate errors will be ignored. WARNING: this option may create a security vulnerability. [--ignoreSslErrors]", Group = "Options")]
        public bool IgnoreSslErrors { get; set; }

        /// <summary>
        /// When true, adds the bare --debug flag; this is separate from the --logLevel option taken
        /// from LogLevel.
        /// </summary>
        [DataMember(Order = 18)]
        [PlugInProperty("Options", "Enable debug logging", Order = 4, Type = PlugInPropertyType.Boolean,
           Description = "Tick this to enable debug logging. [--debug]", Group = "Options")]
        public bool DebugLogging { get; set; }

        /// <summary>
        /// When true, adds --use-delta-compression with the value False; when false, nothing is
        /// added.
        /// </summary>
        [DataMember(Order = 19)]
        [PlugInProperty("Options", "Disable delta compression", Order = 5, Type = PlugInPropertyType.Boolean,
            Description = "Tick this to disable of delta compression when uploading packages to the Octopus Server. [--use-delta-compression=False]", Group = "Options")]
        public bool DisableDeltaCompression { get; set; }

        /// <summary>
        /// Only values above zero other than 600 reach the command line. For example, 300 adds
        /// --timeout 300, while 0 or 600 add nothing.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Options", "Timeout (in seconds)", Order = 6, Validation = PluginValidationType.PositiveIntegerOr0, Type = PlugInPropertyType.Numeric, Group = "Options",
            Description = "Specifies the timeout for pushing to a server in seconds. If set to zero, it will default to 600 seconds (10 minutes).<br/>[--timeout]", Default = "600", PlaceHolderText = "600")]
        public int PushTimeoutInSeconds { get; set; }

        /// <summary>
        /// Separate from PushTimeoutInSeconds and not read by GetCommandLine.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Options", "Timeout (in seconds)", Order = 7, Type = PlugInPropertyType.Numeric)]
        public override int TimeoutInSeconds { get; set; }

        /// <summary>
        /// Appends arguments in a fixed order, beginning with the push verb. Missing package files
        /// or credentials only log warnings, and the command is still returned. A failure while
        /// decrypting or expanding any secret throws SteppingException with a generic message that
        /// leaves out the caught exception's text.
        /// </summary>
        protected override ProcessArguments GetCommandLine(IBuildSteppingContext context)
        {
            ProcessArguments cmd = new ProcessArguments();

            // The command to execute for OctoCli
            cmd.Add("push");

            #region Common Options
            // Package files to push must provide one or more
            string[] packageFiles = null;
            // A null or empty array skips expansion and leaves packageFiles null, which the check
            // below reports as a warning.
            if ((PackageFiles != null) && (PackageFiles.Length > 0))
            {
                packageFiles = context.ExpandSafeStrings(PackageFiles, "Package Files");
            }

            // Resolved before matching because package patterns are relative to this folder.
            string workingDirectory = GetWorkingDirectory(context);

            // An array containing only blank entries is treated the same as no array.
            if ((packageFiles == null) || packageFiles.All(x => String.IsNullOrWhiteSpace(x)))
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning, "No package files were specified."));
            }
            else
            {
                List<string> files;

                // Matches are copied into a list before the matcher is disposed.
                using (FileMatcher fileMatcher = new FileMatcher(false, 1000))
                {
                    // Each match becomes its own --package argument. For example, a pattern
                    // matching two .nupkg files yields two --package options.
                    ICollection<string> matchedFiles = fileMatcher.GetMatches(packageFiles, null, workingDirectory);
                    files = matchedFiles.ToList();
                }

                if (files.Count > 0)
                {
                    foreach (string file in files)
                    {
                        // Let each file path be own process argument, not one giant string. 
                        // Each '--package' arg gets one file.

                        cmd.AddWithValue("--package", file, QuoteType.Always);
                    }
                }
                else
                {
                    // No matches only warns; the command still runs without any --package
                    // argument.
                    context.SendLogMessage(new Message(MessageStatusType.Warning, 
                        "No package files were found matching '" + String.Join(", ", packageFiles) + "' in working directory '" + workingDirectory + "' "));
                }
            }

            // Reading OverwriteMode here may run the legacy migration in its getter. FailIfExists
            // adds nothing; any other mode is passed by its enum member name, for example
            // OverwriteExisting.
            if (OverwriteMode != OctoOverwriteMode.FailIfExists)
            {
                cmd.AddWithValue("--overwrite-mode", Enum.GetName(typeof(OctoOverwriteMode), OverwriteMode));
            }

            if (DisableDeltaCompression)
            {
                cmd.AddWithValue("--use-delta-compression", Boolean.FalseString);
            }

            if (!String.IsNullOrWhiteSpace(this.ServerUrl))
            {
                string serverUrl = context.ExpandSafeString(ServerUrl, "Server Url");
                cmd.AddWithValue("--server", serverUrl, QuoteType.Always);
            }

            // Set true once an API key, or a username together with a password, is added; it only
            // decides whether the warning below is logged.
            bool validAPIKeyEntered = false;
            if (!string.IsNullOrWhiteSpace(this.PrivateAPIKey))
            {
                try
                {
                    // Decrypt runs inside the try, so a decryption failure and an expansion
                    // failure raise the same message. The value is added with the secret flag.
                    string apiKeyValue = context.ExpandSafeString(this.PrivateAPIKey.Decrypt());
                    cmd.AddWithValue("--apiKey", apiKeyValue, QuoteType.Always, secret: true);
                    validAPIKeyEntered = true;
                }
                catch (Exception)
                {
                    throw new SteppingException("An error occurred while expanding API Key");
                }
            }
            // A username without a password is still passed, but then the flag stays false unless
            // an API key was added, and the no-credentials warning is logged.
            if (!string.IsNullOrWhiteSpace(this.Username))
            {
                string userValue = context.ExpandSafeString(this.Username, "Username");
                cmd.AddWithValue("--user", userValue, QuoteType.Always);

                // A stored password is ignored when Username is blank.
                if (!string.IsNullOrWhiteSpace(this.PrivatePassword))
                {
                    try
                    {
                        string passValue = context.ExpandSafeString(this.PrivatePassword.Decrypt());
                        cmd.AddWithValue("--pass", passValue, QuoteType.Always, secret: true);
                        validAPIKeyEntered = true;
                    }
                    catch (Exception)
                    {
                        throw new SteppingException("An error occurred while expanding Password");
                    }
                }
            }

            // warn the user if we couldn't log in
            if (!validAPIKeyEntered)
            {
                context.SendLogMessage(new Message(MessageStatusType.Warning, "No credentials were provided."));
            }

            if (!string.IsNullOrWhiteSpace(this.ConfigurationFile))
            {
                string configurationFile = context.ExpandSafeString(this.ConfigurationFile, "Configuration File");

                // Anchored through AnchorPathToWorkingDirectory rather than the workspace
                // anchoring used for WorkingFolder.
                string configFilePath = AnchorPathToWorkingDirectory(context, configurationFile);
                cmd.AddWithValue("--configFile", configFilePath, QuoteType.Always);
            }

            if (this.DebugLogging)
            {
                cmd.Add("--debug");
            }

            if (this.IgnoreSslErrors)
            {
                cmd.Add("--ignoreSslErrors");
            }

            // Always log service messages
            cmd.Add("--enableServiceMessages");

            // Zero and 600 are both skipped, so only a positive non-600 value is sent.
            if (PushTimeoutInSeconds > 0 && PushTimeoutInSeconds != 600)
            {
                cmd.AddWithValue("--timeout", this.PushTimeoutInSeconds.ToString());
            }

            if (!string.IsNullOrWhiteSpace(this.ProxyServer))
            {
                string proxyServer = context.ExpandSafeString(this.ProxyServer, "Proxy Server");
                cmd.AddWithValue("--proxy", proxyServer, QuoteType.Always);
            }

            if (!string.IsNullOrWhiteSpace(this.ProxyUser))
            {
                string proxyUser = context.ExpandSafeString(this.ProxyUser, "Proxy User");
                cmd.AddWithValue("--proxyUser", proxyUser, QuoteType.Always);
            }

            // This is not tied to ProxyUser or ProxyServer, and it does not count toward the
            // credentials warning.
            if (!string.IsNullOrWhiteSpace(this.PrivateProxyPassword))
            {
                try
                {
                    string proxyPass = context.ExpandSafeString(this.PrivateProxyPassword.Decrypt());
                    cmd.AddWithValue("--proxyPass", proxyPass, QuoteType.Always, secret: true);
                }
                catch (Exception)
                {
                    throw new SteppingException("An error occurred while expanding Proxy Password");
                }
            }

            if (!string.IsNullOrWhiteSpace(this.Space))
            {
                string space = context.ExpandSafeString(this.Space, "Space");
                cmd.AddWithValue("--space", space, QuoteType.Always);
            }

            // Passed as the lower-cased enum member name.
            if (LogLevel != OctoLogLevel.Default)
            {
                // Valid only if logging is set
                cmd.AddWithValue("--logLevel", Enum.GetName(typeof(OctoLogLevel), LogLevel).ToLower());
            }

            #endregion

            return cmd;
        }

        /// <summary>
        /// Expands WorkingFolder and anchors it to the workspace; GetCommandLine matches package
        /// patterns against this path.
        /// </summary>
        protected override string GetWorkingDirectory(IBuildSteppingContext context)
        {
            string path = context.ExpandSafeString(this.WorkingFolder, "Working Folder");
            return context.AnchorPathToWorkspace(path);
        }

        /// <summary>
        /// Refills the plain backing fields from the encrypted members through TryDecrypt. A null
        /// encrypted member leaves its field null, so the display getter then returns null rather
        /// than the mask.
        /// </summary>
        public override void SetProtectedProperties()
        {
            _apikey = this.PrivateAPIKey == null ? null : this.PrivateAPIKey.TryDecrypt();
            _password = this.PrivatePassword == null ? null : this.PrivatePassword.TryDecrypt();
            _proxyPassword = this.PrivateProxyPassword == null ? null : this.PrivateProxyPassword.TryDecrypt();
        }

        /// <summary>
        /// Re-encrypts only values entered as plain text. Null, the mask and the not-copied marker
        /// are skipped, so a masked value read from a getter and written back cannot replace the
        /// stored secret.
        /// </summary>
        public override void UpdatePrivateProperties()
        {
            if (_apikey != null && _apikey != "**********" && _apikey != "_ʘʘ_(Not Copied)_ʘʘ_")
            {
                PrivateAPIKey = _apikey.Encrypt();
            }
            if (_password != null && _password != "**********" && _password != "_ʘʘ_(Not Copied)_ʘʘ_")
            {
                PrivatePassword = _password.Encrypt();
            }
            if (_proxyPassword != null && _proxyPassword != "**********" && _proxyPassword != "_ʘʘ_(Not Copied)_ʘʘ_")
            {
                PrivateProxyPassword = _proxyPassword.Encrypt();
            }
        }

        /// <summary>
        /// Maps the three display property names, ignoring case, to their encrypted members and
        /// returns true; any other name is passed to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals(nameof(APIKey), StringComparison.OrdinalIgnoreCase))
            {
                value = PrivateAPIKey;
                return true;
            }

            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                value = PrivatePassword;
                return true;
            }

            if (propertyName.Equals(nameof(ProxyPassword), StringComparison.OrdinalIgnoreCase))
            {
                value = PrivateProxyPassword;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Encrypts a plain value straight into the matching Private* member and returns true. For
        /// the not-copied marker it returns false and changes nothing. The mask string is not
        /// filtered here, and the plain backing field is left unchanged.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals(nameof(APIKey), StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                {
                    return false;
                }

                PrivateAPIKey = value.Encrypt();
                return true;
            }

            if (propertyName.Equals(nameof(Password), StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                {
                    return false;
                }

                PrivatePassword = value.Encrypt();
                return true;
            }

            if (propertyName.Equals(nameof(ProxyPassword), StringComparison.OrdinalIgnoreCase))
            {
                if (value == "_ʘʘ_(Not Copied)_ʘʘ_")
                {
                    return false;
                }

                PrivateProxyPassword = value.Encrypt();
                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }

        /// <summary>
        /// If the data holds the mask for a secret, as the getters emit it, UpdatePrivateProperties
        /// skips it and the Private* member keeps its deserialised value; a plain value in the data
        /// is encrypted over it.
        /// </summary>
        public override void OnDeserialized()
        {
            UpdatePrivateProperties();
        }

        /// <summary>
        /// Throws ValidationException on the first failure instead of returning false. Package
        /// Files needs at least one non-blank entry and the server URL must be present. Then each
        /// non-blank path and URL field is checked for expression syntax, and both URLs must be
        /// absolute. Credentials are not checked here; GetCommandLine only warns when they are
        /// missing.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            // Basic validation of inputs
            if (PackageFiles == null || !PackageFiles.Any(f => !string.IsNullOrWhiteSpace(f)))
            {
                throw new Shared.Exceptions.ValidationException("Package Files is required");
            }

            if (string.IsNullOrWhiteSpace(ServerUrl))
            {
                throw new Shared.Exceptions.ValidationException("Octopus Server is required");
            }

            // Validate any property expression syntax
            foreach (string path in PackageFiles)
            {
                if (!string.IsNullOrWhiteSpace(path))
                {
                    path.ValidateExpressionPathField("Package Files");
                }
            }

            if (!string.IsNullOrWhiteSpace(WorkingFolder))
            {
                WorkingFolder.ValidateExpressionPathField("Working Folder");
            }

            // Validate any property expression syntax
            ServerUrl.ValidateExpressionUrlField("Octopus Server", UriKind.Absolute);

            if (!string.IsNullOrWhiteSpace(ProxyServer))
            {
                ProxyServer.ValidateExpressionUrlField("Proxy Server", UriKind.Absolute);
            }

            if (!string.IsNullOrWhiteSpace(ConfigurationFile))
            {
                this.ConfigurationFile.ValidateExpressionPathField("Configuration File");
            }


            return base.Validate(context);
        }
    }
}
