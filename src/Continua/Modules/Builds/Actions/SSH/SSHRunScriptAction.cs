/*
 * Runs shell commands, or an uploaded script, on a remote host over SSH as a build action, then
 * reports the exit code back into the build. Execute sets the character encoding, connects,
 * authenticates through LoginToSshSession and binds a terminal to the session. It then either
 * sends each expanded Script line through SSHCommandRunner, or uploads ScriptFile over SFTP on the
 * same session, makes it executable and runs it. The exit code can be stored in a build variable,
 * and is judged against the ignore list and FailOnNonZeroExitCode. The password and passphrase are
 * held twice, as plain text shown masked and encrypted in the Private properties, and the
 * overrides at the end keep the two in step.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using Continua.API.PlugIns;
using Continua.API.PlugIns.Builds;
using Continua.Modules.Builds.API.Actions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Logging;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Utils;
using Continua.Stepping.Common;
using Continua.Stepping.Variables;
using Rebex.Net;
using Rebex.TerminalEmulation;

namespace Continua.Modules.Builds.Actions.SSH
{
    /// <summary>
    /// The PlugIn and PlugInGroupOrder attributes describe how the action is offered in the editor;
    /// the Authentication, Variables and Options groups ordered here are the groups the properties
    /// below place themselves in.
    /// </summary>
    [DataContract]
    [PlugIn("Scripting", "SSH Run Script", IsPremium = true, DefaultInstanceName = "SSH Run Script [${ScriptFile}${Script}]", HelpUrlKey = "SSHRunScriptActionHelp", HelpUrlResource="Continua.Modules.Builds.Actions.ActionResources")]
    [PlugInGroupOrder("Authentication", 1)]
    [PlugInGroupOrder("Variables", 2)]
    [PlugInGroupOrder("Options", 3)]
    public class SSHRunScriptAction : BuildAction
    {
        /// <summary>
        /// Plain-text backing values for Passphrase and Password, filled by the property setters or
        /// by SetProtectedProperties, and encrypted into PrivatePassphrase and PrivatePassword by
        /// UpdatePrivateProperties.
        /// </summary>
        private string _passphrase;
        private string _password;


        [DataMember(Order = 1)]
        [PlugInProperty("SSH Run Script", "Host Name", Order = 1, Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, PlaceHolderText = "sshhost.ourdomain.com", Description = "The remote SSH host address. Can be URL or IP4 address format.")]
        public string HostName { get; set; }
        
        /// <summary>
        /// Passed to Connect unchanged; it also appears in the connection and SFTP error messages
        /// as host:port.
        /// </summary>
        [DataMember(Order = 2)]
        [PlugInProperty("SSH Run Script", "Port", Order = 2, UseSmallInputBox = true, Type = PlugInPropertyType.Numeric, IsRequired = true, Expandable = true, Default = "22", HoverInformation="Typically public SSH servers use a custom SSH port. The default is 22.")]
        public int Port { get; set; }

        [DataMember(Order = 3)]
        [PlugInProperty("SSH Run Script", "Username", Order = 3, Group="Authentication", Type = PlugInPropertyType.Text, IsRequired = true, Expandable = true, IsUserNameField = true, Description="The username for logging into the SSH server. The user should have all the permissions required to run the supplied script/commands.")]
        public string UserName { get; set; }

        [DataMember(Order = 4)]
        [PlugInProperty("SSH Run Script", "Password", Order = 4, Group="Authentication", Type = PlugInPropertyType.Password, HasAssociatedUserNameField = true, IsRequired = false, Expandable = true)]
        public string Password
        {
            // The getter only hands out null, the not-copied placeholder or a fixed run of
            // asterisks. The serializer also reads this member through the getter, so it never
            // sees the stored password; the copy actually used at login is PrivatePassword.
            get { return _password == null || _password == PlugInHelperUtils.NOT_COPIED_PLACEHOLDER_TEXT ? _password : "**********"; }
            set { _password = value; }
        }

        /// <summary>
        /// Encrypted password, decrypted in LoginToSshSession and written by
        /// UpdatePrivateProperties and SetProtectedPropertyValue.
        /// </summary>
        [DataMember(Order = 5)]
        [PrivateField]
        public string PrivatePassword { get; set; }

        /// <summary>
        /// Selects the branch of the switch in Execute; the VisibilityRules on the fields below
        /// show either the Commands fields or the ScriptFile fields.
        /// </summary>
        [DataMember(Order = 6)]
        [PlugInProperty("SSH Run Script", "Run Type", Order = 6, Type = PlugInPropertyType.Selection, Default = "Commands", Expandable = true, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter))]
        public SSHRunScriptOption RunOption { get; set; }

        /// <summary>
        /// Each line is expanded into a masked string and run as a separate command by
        /// SSHCommandRunner.
        /// </summary>
        [DataMember(Order = 7)]
        [PlugInProperty("SSH Run Script", "Script", Order = 7, Type = PlugInPropertyType.Memo, Size = 6, IsRequired = true, Expandable = true, Description="Set of commands to run one after the other on the target host. Note that for each subsequent command to be run, the terminal must return to a shell prompt. It is suggested that this method is used only when running simple commands.")]
        [VisibilityRule("RunOption", PlugInRuleOperator.EqualTo, "Commands")]
        public string[] Script { get; set; }

        /// <summary>
        /// Only the file-name part is used on the host: the file is uploaded as ./name relative to
        /// the SFTP session's starting directory, and run as ./name from the shell.
        /// </summary>
        [DataMember(Order = 8)]
        [PlugInProperty("SSH Run Script", "Script File", Order = 8, Type = PlugInPropertyType.Text, IsRequired = true, UseFileSpecs = true, FileSpecs="|.*sh", Expandable = true, Description="Script file to run on the host system. SFTP is used to upload the file to the host. If the host is not running an SFTP server on the same connection then the action will fail.")]
        [VisibilityRule("RunOption", PlugInRuleOperator.EqualTo, "ScriptFile")]
        public string ScriptFile { get; set; }

        /// <summary>
        /// When true, Execute reads the file as UTF-8, rewrites the line endings and uploads the
        /// result from memory; when false, the local file is uploaded from its path.
        /// </summary>
        [DataMember(Order = 9)]
        [PlugInProperty("SSH Run Script", "Convert any Windows newlines (CRLF) in script file to UNIX newlines (LF)", Order = 9, Default = "True", Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("RunOption", PlugInRuleOperator.EqualTo, "ScriptFile")]
        public bool ConvertCRLFToLF { get; set; }

        /// <summary>
        /// Deletion is attempted only after the run returns, and only if the file still exists on
        /// the host.
        /// </summary>
        [DataMember(Order = 10)]
        [PlugInProperty("SSH Run Script", "Clean up script after run", Order = 10, Type = PlugInPropertyType.Boolean)]
        [VisibilityRule("RunOption", PlugInRuleOperator.EqualTo, "ScriptFile")]
        public bool CleanUpScriptAfterRun { get; set; }

        /// <summary>
        /// When blank, login uses the password alone, or only the user name if the password is
        /// empty too.
        /// </summary>
        [DataMember(Order = 11)]
        [PlugInProperty("SSH Run Script", "Private Key File", Group="Authentication", Order = 11, Type = PlugInPropertyType.Text, UseFileSpecs = true, FileSpecs = "pkcs8|ppk|pem|ssleay|key", IsRequired = false, Expandable = true, PlaceHolderText = "$Workspace$\\key_rsa.pem", Description = "Path to a PKCS #8 or SSLeay-format RSA or DSA private key for key-based authentication.")]
        public string PrivateKeyFile { get; set; }

        [DataMember(Order = 12)]
        [PlugInProperty("SSH Run Script", "Passphrase", Group="Authentication", Order = 12, Type = PlugInPropertyType.Password, Expandable = true, Description="The passphase used to encrypt the private key.")]
        public string Passphrase
        {
            // Masks in the same way as the Password getter; the usable copy is PrivatePassphrase.
            get { return _passphrase == null || _passphrase == PlugInHelperUtils.NOT_COPIED_PLACEHOLDER_TEXT ? _passphrase : "**********"; }
            set { _passphrase = value; }
        }

        /// <summary>
        /// Encrypted passphrase, decrypted in LoginToSshSession and handed to SshPrivateKey.
        /// </summary>
        [DataMember(Order = 13)]
        [PrivateField]
        public string PrivatePassphrase { get; set; }

        /// <summary>
        /// If one is chosen, it must exist when the script finishes; otherwise the action fails
        /// even after a successful run.
        /// </summary>
        [DataMember(Order = 20)]
        [PlugInProperty("Variables", "Exit Code Variable", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "(select a variable)", Order = 20, Group = "Variables", Description = "Select the name of the build variable to set with the exit code from this command. Expression variables which cannot be modified are not listed.")]
        public string ExitCodeVariable { get; set; }

        /// <summary>
        /// The regexes are loaded at the start of Execute, checked against output through the
        /// MatchOutputVariables callback given to each SSHCommandRunner, and stored by
        /// SetOutputVariables near the end.
        /// </summary>
        [DataMember(Order = 21)]
        [PlugInProperty("Variables", "Output Variables", Group = "Variables", Order = 21,
            Description = "Select a variable and enter a regular expression. If the regular expression matches the output text from SSH session, the variable with be set to the matched value.",
            HoverInformation = @"The regular expression will be matched against each line of the SSH session output. If any match is found, then the variable will be set to the value of the first match found. If capturing groups are used in the regular expression, then this will affect the value as follows:<br /><br />
<ul><li>If the regular expression defines a named group called 'ci', then the value of the 'ci' named group will be stored to the variable. E.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (\d+); Warn: (?&lt;ci&gt;\d+)', the variable with be set to value '14'.<br /></li>
<li>Otherwise if any groups are captured other than the full match group, then the value of first group will be stored to the variable. E.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (\d+); Warn: (\d+)', the variable with be set to value '6'.<br /></li>
<li>Finally if no groups are captured other than the full match group, then the full match will be stored to the variable.<br />
e.g. when matching 'Err: 6; Warn: 14' with the regular expression 'Err: (?:\d+); Warn: (?:\d+)', the variable with be set to value 'Err: 6; Warn: 14'.</li></ul>",
            Type = PlugInPropertyType.NameValuePairSelection, ValueOptionsGetterType = typeof(VariableNameValueOptionsGetter), ValueOptionsGetterBlankSelectionText = "Select a variable", PlaceHolderText = "Enter a regular expression to match SSH session output", Size = 3, IsRequired = false)]
        public override string OutputVariables { get; set; }

        [DataMember(Order = 22)]
        [PlugInProperty("Variables", "Use case-sensitive regular expressions on output text", Group = "Variables", Order = 22, Type = PlugInPropertyType.Boolean, Default = "false")]
        public override bool CaseSensitiveOutputMatch { get; set; }

        [DataMember(Order = 23)]
        [PlugInProperty("Variables", "Don't overwrite variable value set from a match on a previous output line", Group = "Variables", Order = 23, HoverInformation = "If a match is found in multiple lines, set variable to value from first line. Leave unchecked to set variable to value from last line.", Type = PlugInPropertyType.Boolean, Default = "false")]
        public override bool TakeFirstOutputMatchLine { get; set; }

        [DataMember(Order = 30)]
        [PlugInProperty("SSH Run Script", "Use UTF8 Encoding", Type = PlugInPropertyType.Boolean, Order = 30, Default="True", Group="Options")]
        public bool UseUTF8Encoding { get; set; }
        
        /// <summary>
        /// Read only when UseUTF8Encoding is false. A blank name falls back to Encoding.Default; an
        /// unknown name makes Execute log an error and return false before any connection is made.
        /// </summary>
        [DataMember(Order = 31)]
        [PlugInProperty("SSH Run Script", "Character Encoding Name", Type = PlugInPropertyType.Selection, ValueOptionsGetterType = typeof(EnumPlugInPropertyValueOptionsGetter), Order = 31, Group="Options", Description="Enter the international standard name for the encoding of you SSH server response. See <a href=\"https://docs.microsoft.com/en-us/dotnet/api/system.text.encoding\" target=\"_blank\">Encoding</a> for full list. Leave blank to use the current code page for the operating system.")]
        [VisibilityRule("UseUTF8Encoding", PlugInRuleOperator.EqualTo, "False")]
        public string EncodingName { get; set; }

        /// <summary>
        /// For Commands it is passed to the runner and also decides the final verdict; for
        /// ScriptFile it affects only the final verdict.
        /// </summary>
        [DataMember(Order = 32)]
        [PlugInProperty("SSH Run Script", "Fail on non-zero exit code", Order = 32, Group = "Options", Type = PlugInPropertyType.Boolean, Default="True")]
        public bool FailOnNonZeroExitCode { get; set; }

        /// <summary>
        /// Parsed at the start of Execute. Entries that fail to parse become 0 and are dropped, as
        /// is a literal 0, so "1, x,0,2" yields [1, 2].
        /// </summary>
        [DataMember(Order = 33)]
        [PlugInProperty("SSH Run Script", "Ignore Exit Codes", Order = 33, Group = "Options", Type = PlugInPropertyType.Text, PlaceHolderText = "1,2", Description = "Comma-delimited list of exit codes to ignore.", Expandable = true)]
        public string IgnoreExitCodes { get; set; }

        /// <summary>
        /// Only the Commands branch passes this to the runner; the ScriptFile branch always passes
        /// true.
        /// </summary>
        [DataMember(Order = 34)]
        [PlugInProperty("SSH Run Script", "Continue running next command on failure", Order = 34, Group = "Options", Type = PlugInPropertyType.Boolean, Default = "False")]
        [VisibilityRule("RunOption", PlugInRuleOperator.EqualTo, "Commands")]
        public bool ContinueRunningNextOnFailure { get; set; }

        /// <summary>
        /// Used as the scripting timeout for the chmod step and as the timeout handed to each
        /// SSHCommandRunner.
        /// </summary>
        [DataMember(Order = 35)]
        [PlugInProperty("SSH Run Script", "Script Timeout (in ms)", Order = 35, Group = "Options", Type = PlugInPropertyType.Numeric, UseSmallInputBox = true, Validation = PluginValidationType.PositiveInteger, Default = "20000", IsRequired = false, Expandable = true)]
        public int ScriptTimeoutInMilliseconds { get; set; }
        
        /// <summary>
        /// Returns false after logging any encoding, connection, login, upload or variable error.
        /// Otherwise it returns false only when a non-ignored, non-zero exit code meets
        /// FailOnNonZeroExitCode. Exceptions raised while the session is open become error messages
        /// and a false result.
        /// </summary>
        public override bool Execute(IBuildSteppingContext context)
        {
            // Both switch branches overwrite this, and the default branch throws, so the reported
            // code always comes from a runner.
            long exitCode = -1;
            // A null expansion becomes an empty string, which splits into an empty array, so no
            // codes are ignored.
            var ignoreExitCodes = (context.ExpandSafeString(IgnoreExitCodes, "Ignore Exit Codes") ?? string.Empty)
                .Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select((e) => long.TryParse(e, out var s) ? s : 0)
                .Where((e) => e != 0).ToArray();

            // Loaded before connecting, so the MatchOutputVariables callback has its patterns once
            // commands start producing output.
            LoadOutputVariableRegexes(context);
           
            using (var ssh = new Ssh())
            {
                try
                {
                    // Encoding.GetEncoding throws for an unrecognised name; the catch below turns
                    // that into a logged failure.
                    ssh.Encoding = UseUTF8Encoding ? Encoding.UTF8 :
                        string.IsNullOrWhiteSpace(EncodingName) ? Encoding.Default : Encoding.GetEncoding(EncodingName);
                }
                catch (Exception ex)
                {
                    context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while setting the character encoding to {EncodingName}. Error Message: {ex.Message}", true));
                    return false;
                }
               
                // The finally block calls Disconnect on every exit from the try, including the
                // early returns for a blank host name and a failed login.
                using (var session = new SshSession())
                {
                    try
                    {
                        // The host name is expanded, rejected if blank, and trimmed before
                        // connecting, so surrounding spaces in a variable value do no harm.
                        var hostName = context.ExpandSafeString(HostName, "Host Name");
                        if (string.IsNullOrWhiteSpace(hostName))
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, "Host Name is blank", true));
                            return false;
                        }

                        try
                        {
                            session.Connect(hostName.Trim(), Port);
                        }
                        catch (Exception ex)
                        {
                            context.SendLogMessage(new Message(MessageStatusType.Error, $"An error occurred while connecting to the SSH server running at {hostName}:{Port}. Error Message: {ex.Message}", true));
                            return false;
                        }

                        // LoginToSshSession logs its own reason, so a failure only needs to return
                        // here.
                        if (!LoginToSshSession(context, session))
                        {
                            return false;
                        }

                        // The terminal is bound only after authentication succeeds. The SFTP
                        // client below is bound to this same session.
                        ssh.Bind(session);

                        // Passed to each runner along with the terminal and context.
                        var name = this.GetPlugInName();

                        switch (RunOption)
                        {
                            case SSHRunScriptOption.ScriptFile:

                                var scriptFilename = context.ExpandSafeString(ScriptFile, "Script File");
                                if (string.IsNullOrWhiteSpace(scriptFilename))
                                {
                                    context.SendLogMessage(new Message(MessageStatusType.Error, "The Script File path is blank", true));
                                    return false;
                                }
                                // Example: C:\scripts\it's.sh gives it's.sh, then ./it's.sh, then
                                // './it'\''s.sh'. Each single quote closes the quoted text, adds
                                // an escaped quote and reopens it, so the shell reads the path as
                                // one word even with spaces or quotes in it.
                                var serverScriptFilename = Alphaleonis.Win32.Filesystem.Path.GetFileName(scriptFilename);
                                serverScriptFilename = "./" + serverScriptFilename;
                                var quotedScriptFilename = "'" + serverScriptFilename.Replace("'", "'\\''") + "'";

                                // The SFTP channel runs over the already authenticated session; if
                                // the host offers no SFTP, Bind throws, two errors are logged and
                                // the action fails.
                                var sftp = new Sftp();

                                try
                                {
                                    sftp.Bind(session);
                                }
                                catch (Exception ex)
                                {
                                    context.SendLogMessage(new Message(MessageStatusType.Error, $"The SFTP connection could not be established. Details: {ex.Message}]", true));
                                    context.SendLogMessage(new Message(MessageStatusType.Error, $"There does not appear to be an SFTP server running at {hostName}:{Port}.", true));
                                    return false;
                                }

                                context.SendLogMessage(new Message(MessageStatusType.Information, $"Copying the script '{serverScriptFilename}' to '{hostName}' using SFTP.", true));

                                // Convert any Windows newlines (CRLF) to UNIX newlines (LF)
                                if (ConvertCRLFToLF)
                                {
                                    // ReadAllText drops any UTF-8 byte order mark, and
                                    // Encoding.UTF8.GetBytes does not add one, so the upload has
                                    // no BOM.
                                    var scriptContents = Alphaleonis.Win32.Filesystem.File.ReadAllText(scriptFilename, Encoding.UTF8);
                                    // Example: "echo a\r\necho b\r\n" becomes "echo a\necho b\n";
                                    // a lone \r is left as it is.
                                    scriptContents = scriptContents.Replace("\r\n", "\n");
                                    var stream = new MemoryStream(Encoding.UTF8.GetBytes(scriptContents));
                                    sftp.PutFile(stream, serverScriptFilename);
                                }
                                else
                                {
                                    sftp.PutFile(scriptFilename, serverScriptFilename);
                                }

                                context.SendLogMessage(new Message(MessageStatusType.Information, $"Updating the script file '{serverScriptFilename}' to be executable.", true));

                                // A separate scripting object detects the shell prompt first, so
                                // that SendCommand can tell when chmod has finished; chmod's
                                // output and exit status are not examined.
                                var scripting = ssh.StartScripting();
                                scripting.Timeout = ScriptTimeoutInMilliseconds;
                                scripting.DetectPrompt();
                                scripting.SendCommand("chmod +x " + quotedScriptFilename);
                                
                                context.SendLogMessage(new Message(MessageStatusType.Information, $"Executing {serverScriptFilename}.", true));
                                // The quoted path is run as a single command with fixed arguments
                                // (true, null, true) rather than the action's settings. The ignore
                                // list and FailOnNonZeroExitCode are still applied to the result
                                // after the switch.
                                var runner = new SSHCommandRunner(ssh, context, name, MatchOutputVariables, ScriptTimeoutInMilliseconds);
                                exitCode = runner.RunCommands(new [] { new MaskedString { Value = quotedScriptFilename} }, true,
                                    null,
                                    true);
                                
                                // Reached only when the runner returns normally.
                                CleanupScriptFile(context, sftp, serverScriptFilename);

                                break;
                            case SSHRunScriptOption.Commands:
                                var commandsRunner = new SSHCommandRunner(ssh, context, name, MatchOutputVariables, ScriptTimeoutInMilliseconds);
                                // The lines are expanded into masked strings, the same type the
                                // ScriptFile branch builds by hand for its single command.
                                var scriptArray = context.ExpandStringsWithMask(Script, nameof(Script));
                                exitCode = commandsRunner.RunCommands(scriptArray, FailOnNonZeroExitCode, ignoreExitCodes, ContinueRunningNextOnFailure);
                                break;
                            default:
                                // Thrown inside the try, so the general catch logs it as an
                                // unexpected exception and returns false.
                                throw new ArgumentOutOfRangeException();
                        }

                        if (!string.IsNullOrEmpty(ExitCodeVariable))
                        {
                            // The existence check comes first, so a missing variable gets a clear
                            // error rather than whatever SetBuildVariable would report.
                            if (!context.VariableExists(ExitCodeVariable))
                            {
                                context.SendLogMessage(new Message(MessageStatusType.Error, $"Variable '{ExitCodeVariable}' does not exist. Unable to set it to exit code {exitCode}.", true));
                                return false;
                            }
                            var (success, messages) = context.SetBuildVariable(ExitCodeVariable, exitCode.ToString());
                            // Errors returned while setting the variable are logged only as
                            // warnings; the success flag alone decides whether the action fails.
                            context.LogMessagesWithErrorsAsWarnings(messages);
                            if (!success)
                            {
                                context.SendLogMessage(new Message(MessageStatusType.Error, $"Failed to set the variable '{ExitCodeVariable}' to exit code {exitCode}.", true));
                                return false;
                            }
                        }

                        // Reached only if the exit-code variable step did not return false.
                        SetOutputVariables(context);

                        // Example with ignore list [1, 2]: exit 2 is not a failure and logs
                        // Information "successfully". Exit 3 with FailOnNonZeroExitCode false logs
                        // a Warning and returns true; with it true, it logs an Error and returns
                        // false.
                        bool commandFailed = exitCode != 0 && !exitCode.In(ignoreExitCodes);
                        var fail = commandFailed && FailOnNonZeroExitCode;
                        var type = fail ? MessageStatusType.Error : commandFailed ? MessageStatusType.Warning : MessageStatusType.Information;
                        var failText = fail ? "as failure" : commandFailed ? "with non-zero exit code" : "successfully";
                        context.SendLogMessage(new Message(type, $"Script completed {failText}. Exit code: {exitCode}", true));
                        return !fail;
                    }
                    catch (TerminalException ex)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error, ex.Message ?? "", true));
                        return false;
                    }
                    catch (Exception ex)
                    {
                        context.SendLogMessage(new Message(MessageStatusType.Error, $"An unexpected exception occurred while running the SSH script: {ex.Message}", true));
                        return false;
                    }
                    finally
                    {
                        session.Disconnect();
                    }
                }
            }
        }
        /// <summary>
        /// Chooses one of four Authenticate overloads, depending on whether a key file and a
        /// password are present. Only SshException is caught here. Loading the key happens before
        /// the try, so a bad key file or passphrase reaches the general catch in Execute instead.
        /// </summary>
        private bool LoginToSshSession(IBuildSteppingContext context, SshSession session)
        {
            SshPrivateKey privateKey = null;
            var passphrase = context.ExpandSafeString(PrivatePassphrase.Decrypt(), "Passphase");
            // A whitespace-only passphrase is treated as none, so null is passed to SshPrivateKey.
            if (string.IsNullOrWhiteSpace(passphrase))
            {
                passphrase = null;
            }
            
            var privateKeyFile = context.ExpandSafeString(PrivateKeyFile, "PrivateKey");
            if (!string.IsNullOrWhiteSpace(privateKeyFile))
            {
                privateKey = new SshPrivateKey(privateKeyFile, passphrase);
            }
            
            var login = context.ExpandSafeString(UserName, "Login Name");
            // The password comes from the decrypted PrivatePassword, not from the masked Password
            // getter.
            var password = context.ExpandSafeString(PrivatePassword.Decrypt(), nameof(Password));
            try
            {
                // No key and no password sends the user name alone; no key with a password uses
                // the password; a key alone uses the key; a key and a password send both.
                if (privateKey == null)
                {
                    if (string.IsNullOrEmpty(password))
                    {
                        session.Authenticate(login);
                    }
                    else
                    {
                        session.Authenticate(login, password);
                    }
                }
                else
                {
                    if (string.IsNullOrEmpty(password))
                    {
                        session.Authenticate(login, privateKey);
                    }
                    else
                    {
                        session.Authenticate(login, password, privateKey);
                    }
                }
            }
            catch (SshException ex)
            {
                context.SendLogMessage(new Message(MessageStatusType.Error, "Login failed: " + ex.Message, true));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Does nothing unless the option is on and the file still exists. A failed delete is
        /// logged only as a warning, so cleanup never changes the outcome of the run.
        /// </summary>
        private void CleanupScriptFile(IBuildSteppingContext context, Sftp sftp, string scriptFilename)
        {
            if (!CleanUpScriptAfterRun || !sftp.FileExists(scriptFilename))
            {
                return;
            }
            context.SendLogMessage(new Message(
                MessageStatusType.Information, 
                "Cleaning up the script file: " + scriptFilename + ".", true));
            try
            {
                sftp.DeleteFile(scriptFilename);
            }
            catch (Exception ex)
            {
                context.SendLogMessage(new Message(
                    MessageStatusType.Warning, 
                    "Could not clean up the script file: " + ex.Message + ".", true));
            }
        }

        /// <summary>
        /// Decrypts the stored values into the backing fields, so the getters then show the mask;
        /// when nothing is stored, the null-conditional leaves the field null.
        /// </summary>
        public override void SetProtectedProperties()
        {
            _password = PrivatePassword?.TryDecrypt();
            _passphrase = PrivatePassphrase?.TryDecrypt();
        }

        /// <summary>
        /// Maps the editor-facing names Password and Passphrase, compared case-insensitively, to
        /// their encrypted values; any other name is passed to the base class.
        /// </summary>
        public override bool GetEncryptedPropertyValue(string propertyName, out string value)
        {
            if (propertyName.Equals("Password", StringComparison.OrdinalIgnoreCase))
            {
                value = PrivatePassword;
                return true;
            }

            if (propertyName.Equals("Passphrase", StringComparison.OrdinalIgnoreCase))
            {
                value = PrivatePassphrase;
                return true;
            }

            return base.GetEncryptedPropertyValue(propertyName, out value);
        }

        /// <summary>
        /// Keyed by the encrypted property names, unlike the method above. The not-copied
        /// placeholder returns false and leaves the stored value untouched; any other value is
        /// encrypted and stored.
        /// </summary>
        public override bool SetProtectedPropertyValue(string propertyName, string value)
        {
            if (propertyName.Equals("PrivatePassword", StringComparison.OrdinalIgnoreCase))
            {
                if (value == PlugInHelperUtils.NOT_COPIED_PLACEHOLDER_TEXT) return false;
                PrivatePassword = value.Encrypt();
                return true;
            }

            if (propertyName.Equals("PrivatePassphrase", StringComparison.OrdinalIgnoreCase))
            {
                if (value == PlugInHelperUtils.NOT_COPIED_PLACEHOLDER_TEXT) return false;
                PrivatePassphrase = value.Encrypt();
                return true;
            }

            return base.SetProtectedPropertyValue(propertyName, value);
        }

        public override void UpdatePrivateProperties()
        {
            // The field is encrypted only when it holds a real value. Null, MASKED_TEXT and the
            // placeholder are skipped, so an unchanged, masked edit keeps the existing encrypted
            // value.
            if (_password != null && _password != PlugInHelperUtils.MASKED_TEXT && _password != PlugInHelperUtils.NOT_COPIED_PLACEHOLDER_TEXT)
            {
                PrivatePassword = _password.Encrypt();
            }

            if (_passphrase != null && _passphrase != PlugInHelperUtils.MASKED_TEXT && _passphrase != PlugInHelperUtils.NOT_COPIED_PLACEHOLDER_TEXT)
            {
                PrivatePassphrase = _passphrase.Encrypt();
            }
        }

        /// <summary>
        /// Runs the same check after deserialization, so any plain value placed in the backing
        /// fields is encrypted into the Private properties.
        /// </summary>
        public override void OnDeserialized()
        {
            UpdatePrivateProperties();
        }

        public override bool RequiresLicense()
        {
            // Unconditionally true, which matches IsPremium on the PlugIn attribute.
            return true;
        }

        /// <summary>
        /// Checks only what needs no build state. ScriptFile is required and its path syntax
        /// checked only in ScriptFile mode, and the key path is checked only when one is given. The
        /// output regexes and the base rules are checked last.
        /// </summary>
        public override bool Validate(IExpansionContext context)
        {
            if (RunOption == SSHRunScriptOption.ScriptFile)
            {
                if (string.IsNullOrWhiteSpace(ScriptFile))
                {
                    throw new ValidationException("Script File is required");
                }
                ExpressionUtils.ValidateExpressionPathField(ScriptFile, "Script File");
            }

            if (!string.IsNullOrWhiteSpace(PrivateKeyFile))
            { 
                ExpressionUtils.ValidateExpressionPathField(PrivateKeyFile, "Private Key File");
            }

            ValidateOutputVariableRegexes();
            return base.Validate(context);
        }
    }
}
