using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Alphaleonis.Win32.Filesystem;
using Continua.Shared.Utils;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Modules.Builds.Enums;
using Continua.Shared.Logging;
using Continua.Stepping.Common;
using Rebex.Net;
using FileAttributes = System.IO.FileAttributes;
using StringBuilder = System.Text.StringBuilder;

namespace Continua.Modules.Builds.Agent.FileSync
{
    public sealed class SFTPTransport : IFileTransport, IDisposable
    {
        private const string _logCategory = "SSH Transport";
        private readonly int _connectionTimeoutInSeconds = 30;

        private readonly string _server;
        private readonly int _port;
        private readonly string _username;
        private readonly string _password;
        private readonly bool _logFiles;
        /// <summary>
        /// Server RSA key as text "0x&lt;exponent&gt;,0x&lt;modulus&gt;", built by
        /// SetServerKeyValue on connect and compared, ignoring case, with the registry value for
        /// this host and port.
        /// </summary>
        private string _serverKey;
        /// <summary>
        /// Fingerprint of the key that _serverKey was built from, so that a reconnect to the same
        /// key skips rebuilding the string.
        /// </summary>
        private SshFingerprint _serverFingerprint;

        private Sftp _client;
        private readonly HashSet<string> _existingFolders = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase); //this is used to quickly determine if a folder has already been checked for existance so we are not repeatedly connecting to remote server

        private readonly AgentWorkspaceSyncContext _workspaceCtx;
        private readonly IList<WorkspaceRuleDTO> _cleanRulesExecuted;

        /// <summary>
        /// Reads the context on every call, so it needs a non-null context; CheckServerKeyForPlink
        /// passes null and therefore calls only Connect.
        /// </summary>
        private bool StopRequested => _workspaceCtx.StopRequested;

        #region Construction and Initialisation

        /// <summary>
        /// Stores the connection settings and builds the client straight away, so event handlers
        /// and the timeout are in place before any Connect; nothing goes over the network here.
        /// </summary>
        internal SFTPTransport(string server, int port, string username, string password, AgentWorkspaceSyncContext workspaceCtx, bool logFiles, int connectionTimeoutInSeconds = 30)
        {
            _server = server;
            _port = port;
            _username = username;
            _password = password;
            _workspaceCtx = workspaceCtx;
            _logFiles = logFiles;
            _cleanRulesExecuted = new List<WorkspaceRuleDTO>();
            _connectionTimeoutInSeconds = connectionTimeoutInSeconds;

            // The timeout field is assigned above this call because InitialiseClient turns it into
            // the client's millisecond timeout.
            InitialiseClient();

            _connectionTimeoutInSeconds = connectionTimeoutInSeconds;
        }

        /// <summary>
        /// Connects without credentials only to read the server key, then stores it under the PuTTY
        /// host-key registry entry if none is there yet, or reports an error if a different key is
        /// stored. A failed connect returns that connect's error, and an empty key string is also
        /// an error.
        /// </summary>
        public static FuncResult CheckServerKeyForPlink(string server, int port)
        {
            var result = new FuncResult();

            // Credentials are empty and the context is null because only Connect is called;
            // disposing the transport detaches the event handlers and disposes the client.
            using (var transport = new SFTPTransport(server, port, string.Empty, string.Empty, null, false))
            {
                var connectResult = transport.Connect();
                if (!connectResult.Success)
                {
                    result.ErrorMessage = connectResult.ErrorMessage;
                    return result;
                }

                // Filled by SetServerKeyValue during Connect; it stays null if the server offered
                // no key.
                var serverKey = transport._serverKey;
                if (string.IsNullOrEmpty(serverKey))
                {
                    result.ErrorMessage = "The SSH service public key string is empty.";
                    return result;
                }

                string storedKeyInRegistry = null;
                // The value name puts the port before the host, e.g. port 22 and host "build01"
                // give "rsa2@22:build01"; Login reads the same name.
                var storedKeyInRegistryObj = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\SimonTatham\\PuTTY\\SshHostKeys", string.Format("rsa2@{0}:{1}", port, server), null);

                if (storedKeyInRegistryObj != null)
                    storedKeyInRegistry = (string)storedKeyInRegistryObj;

                // The key is stored on first use only; a different key is an error, never a replacement.
                if (string.IsNullOrEmpty(storedKeyInRegistry))
                    Microsoft.Win32.Registry.SetValue("HKEY_CURRENT_USER\\Software\\SimonTatham\\PuTTY\\SshHostKeys", string.Format("rsa2@{0}:{1}", port, server), serverKey);
                else if (!serverKey.Equals(storedKeyInRegistry, StringComparison.OrdinalIgnoreCase))
                    result.ErrorMessage = $"The SSH service public key of host '{server}' and port '{port}' does not match the trusted key stored for it in HKEY_CURRENT_USER\\Software\\SimonTatham\\PuTTY\\SshHostKeys.";

                return result;
            }
        }

        /// <summary>
        /// Authenticates with the stored username and password over an open connection, retrying up
        /// to maxRetries times with a pause before each try. Connect must have run first so that
        /// _serverKey can be checked against the stored key.
        /// </summary>
        private FuncResult Login(int maxRetries = 3, int retryDelayInMilliseconds = 200)
        {
            var result = new FuncResult();
            Log.Write.Debug(_logCategory, $"Connecting to SSH server at host '{_server}' and port '{_port}'");

            // An empty or whitespace username fails at once, with no attempt sent to the server.
            if (string.IsNullOrWhiteSpace(_username))
            {
                Log.Write.Debug(_logCategory, $"Could not authenticate with SSH server at host '{_server}' and port '{_port}' with empty username.");
                result.ErrorMessage = $"Could not authenticate with SSH server at host '{_server}' and port '{_port}'  with empty username.";
                return result;
            }

            // The password is only sent to a server whose key matches the trusted key stored for it, if one is stored.
            var storedKey = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\SimonTatham\\PuTTY\\SshHostKeys", string.Format("rsa2@{0}:{1}", _port, _server), null) as string;
            // With no stored key this check passes; with one stored, a mismatch stops the login
            // before any credentials are sent.
            if (!string.IsNullOrEmpty(storedKey) && !storedKey.Equals(_serverKey, StringComparison.OrdinalIgnoreCase))
            {
                result.ErrorMessage = $"The SSH service public key of host '{_server}' and port '{_port}' does not match the trusted key stored for it in HKEY_CURRENT_USER\\Software\\SimonTatham\\PuTTY\\SshHostKeys.";
                return result;
            }

            var i = 0;
            while (i < maxRetries)
            {
                try
                {
                    // Each attempt clears the previous result first, so a later success leaves no
                    // stale error message behind.
                    result.Reset();
                    i++;
                    if (i > 0)
                    {
                        Thread.Sleep(retryDelayInMilliseconds);
                    }

                    _client.Login(_username, _password);

                    // A Login call that does not throw but leaves the client unauthenticated
                    // counts as a failed attempt; the loop goes on and the result keeps this
                    // message.
                    if (_client.IsAuthenticated)
                    {
                        Log.Write.Debug(_logCategory, $"Authenticated with SSH server at host '{_server}' and port '{_port}'");
                        break;
                    }

                    Log.Write.Debug(_logCategory, $"Could not authenticate with SSH server at host '{_server}' and port '{_port}'. Attempt: {i}");
                    result.ErrorMessage = $"Could not authenticate with SSH server with host '{_server}' and port '{_port}'.";
                }
                catch (Exception ex)
                {
                    Log.Write.Debug(_logCategory, $"Error authenticating with SSH server at host '{_server}' and port '{_port}'. Error message: {ex.Message}. Attempt: {i}");
                    // Keeps the exception of the latest failed attempt; after the final attempt
                    // the caller sees only that one.
                    result.Exception = ex;
                    result.ErrorMessage = $"Error authenticating with SSH server at host '{_server}' and port '{_port}'. Error message: {ex.Message}. Attempt: {i}";
                }
            }

            return result;
        }

        /// <summary>
        /// Converts an RSA public key into the "0x&lt;exponent&gt;,0x&lt;modulus&gt;" text held in
        /// _serverKey. If the exponent's hex text begins with '0', that one character is dropped,
        /// so "0A1B" would be written as "0xA1B"; the modulus hex is written unchanged.
        /// </summary>
        private void SetServerKeyValue(SshPublicKey key)
        {
            // A null key leaves the stored key as it is, and the same fingerprint as last time
            // means the text is already current.
            if (key == null || (_serverKey != null && key.Fingerprint == _serverFingerprint))
                return;

            StringBuilder keyValueStr = new StringBuilder();
            var RSAParameters = key.GetRSAParameters();

             //Add Exponent
            var exp = ByteArrayExtensions.ToHex(RSAParameters.Exponent);
            if (exp.StartsWith("0"))
                exp = exp.Substring(1);
            keyValueStr.AppendFormat("0x{0}", exp);

            keyValueStr.Append(",0x");
            //Add Modulus
            var modulus = RSAParameters.Modulus;
            keyValueStr.Append(ByteArrayExtensions.ToHex(modulus));

            // The key text and the fingerprint are updated together, so the fingerprint check
            // above always describes the stored string.
            _serverKey = keyValueStr.ToString();
            _serverFingerprint = key.Fingerprint;
        }
        
        #endregion Construction and Initialisation

        #region Connection and Authentication

        /// <summary>
        /// Opens the TCP/SSH connection with up to maxRetries attempts, logs the negotiated server
        /// information, and captures the server key. It does not authenticate; Login does that.
        /// </summary>
        public FuncResult Connect(int maxRetries = 3, int retryDelayInMilliseconds = 200)
        {
            var result = new FuncResult();
            Log.Write.Debug(_logCategory, $"Connecting to SSH server with host '{_server}' and port '{_port}'");

            var i = 0;
            while (i < maxRetries)
            {
                try
                {
                    result.Reset();
                    // The pause comes before i is incremented, so only retries wait: with the
                    // defaults 3 and 200 a host that never answers costs three attempts and two
                    // 200 ms pauses.
                    if (i > 0)
                    {
                        Thread.Sleep(retryDelayInMilliseconds);
                    }
                    i++;
                    // Any throw from here to the key capture, including from the logging, counts
                    // as a failed attempt and goes to the catch.
                    _client.Connect(_server, _port);
                    var serverInfo = _client.Session.ServerInfo;
                    Log.Write.Debug(_logCategory, $"Connected to SSH server with host '{_server}' and port '{_port}'");
                    Log.Write.Debug(_logCategory, $"Server host key: {_client.ServerKey.KeyAlgorithm} ({_client.ServerKey.KeySize}-bit), Fingerprint: {_client.ServerKey.Fingerprint}");
                    Log.Write.Debug(_logCategory, $"SSH server information:");
                    Log.Write.Debug(_logCategory, $"Key exchange algorithms: {string.Join(", ", serverInfo.KeyExchangeAlgorithms)}");
                    Log.Write.Debug(_logCategory, $"Host key algorithms: {string.Join(", ", serverInfo.ServerHostKeyAlgorithms)}");
                    Log.Write.Debug(_logCategory, $"MAC algorithms (server -> client): {string.Join(", ", serverInfo.MacAlgorithmsServerToClient)}");
                    Log.Write.Debug(_logCategory, $"MAC algorithms (client -> server): {string.Join(", ", serverInfo.MacAlgorithmsClientToServer)}");
                    Log.Write.Debug(_logCategory, $"Encryption algorithms (server -> client): {string.Join(", ", serverInfo.EncryptionAlgorithmsServerToClient)}");
                    Log.Write.Debug(_logCategory, $"Encryption algorithms (client -> server): {string.Join(", ", serverInfo.EncryptionAlgorithmsClientToServer)}");
                    Log.Write.Debug(_logCategory, $"Compression algorithms (server -> client): {string.Join(", ", serverInfo.CompressionAlgorithmsServerToClient)}");
                    Log.Write.Debug(_logCategory, $"Compression algorithms (client -> server): {string.Join(", ", serverInfo.CompressionAlgorithmsClientToServer)}");
                    // Runs after every successful connect, so Login and CheckServerKeyForPlink
                    // always see the key of the current session.
                    SetServerKeyValue(_client.ServerKey);
                }
                catch (Exception ex)
                {
                    Log.Write.Debug(_logCategory, $"Error connecting to SSH server with host '{_server}' and port '{_port}'. Error message: {ex.Message}. Attempt: {i}");
                    result.Exception = ex;
                    result.ErrorMessage = $"Error connecting to SSH server with host '{_server}' and port '{_port}'. Error message: {ex.Message}. Attempt: {i}";
                    continue;
                }

                // Reached only when the attempt threw nothing; the catch above uses continue to go
                // on to the next attempt.
                break;
            }

            return result;
        }

        #endregion  Connection and Authentication

        #region Copy Files from SFTP Server to Agent

        /// <summary>
        /// The base method for dealing with connections, cleaning, copying and logging for SFTP File transfer from an SFTP server to an agent
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="destination"></param>
        public void CopyFilesFromServerToAgent(IEnumerable<WorkspaceRuleDTO> rules, string destination)
        {
            Log.Write.Debug(_logCategory, "Copying workspace files from server to agent destination {0} using SSH.", destination);

            // Returns before connecting, so no Disconnect is needed on this path.
            if (StopRequested) return;

            if (rules.IsNullOrEmpty())
                return;

            // Connect and Login failures are thrown as TransportException before the try, so the
            // finally block's Disconnect does not run for them.
            var connectionResult = Connect();
            if (!connectionResult.Success)
                throw new TransportException(connectionResult.ErrorMessage, connectionResult.Exception);

            var loginResult = Login();
            if (!loginResult.Success)
                throw new TransportException(loginResult.ErrorMessage, loginResult.Exception);

            try
            {
                // Maps a rule key to its "server path -> local path" lines, filled as files are
                // downloaded and logged at the end.
                var loggedFiles = new Dictionary<string, IList<string>>();

                foreach (var rule in rules)
                {
                    // A return inside the try still runs the finally block, so stopping early
                    // still disconnects, but the closing debug message is not written.
                    if (StopRequested) return;

                    if (rule.AgentPattern.StartsWith(destination, StringComparison.OrdinalIgnoreCase))
                    {
                        //By using a pattern that start with the destination we can make the file sync more wordy on the admin to distinguish where the files 
                        //are being copied to, but there are some files which need to be copied into the root of the destination like I **/Project Owner/userdefproj.*
                        //and we need to tell it to ignore the destination in the agent pattern and just look in the server pattern of the rule. e.g.
                        //agent folder = C:\Continua CI\Agent 1\buildWorkspaces\default workspace group\role input  --this means that im trying to get the agent syncing into the role input folder
                        //this one on the agent laptop with default workspace group
                        //so when we have servertoagent.agent.	C:\Continua CI\Agent 1\buildWorkspaces\default workspace group\role input\**\UserDefProj.*		**\Project Owner\UserDefProj.*
                        //we want to mark just the part that says **\Project Owner\UserDefProj.* and in the server pattern
                        rule.AgentPattern = rule.AgentPattern.Substring(destination.Length);
                    }

                    // Root patterns "\" and "/" are never cleaned, so a clean rule cannot empty
                    // the whole destination.
                    if (rule.CleanTargetDirectory && !(rule.AgentPattern == "\\") && !(rule.AgentPattern == "/"))
                    {
                        var agentPattern = rule.AgentPattern;
                        // Only a leading backslash is removed, so that combining with the
                        // destination keeps the path under it.
                        if (agentPattern.StartsWith("\\"))
                            agentPattern = agentPattern.Substring(1);

                        var target = PathUtilities.Combine(destination, agentPattern);
                        // A pattern that climbs out of the destination, e.g. with "..", is logged
                        // as an error and nothing is deleted for that rule.
                        if (!target.PathIsSubPathOf(destination))
                        {
                            _workspaceCtx.LogMessage(MessageStatusType.Error, $"Agent pattern '{rule.AgentPattern}' in server to agent workspace rule '{rule.Line}' contains a relative path which resolves to a path outside of the workspace.");
                        }
                        else
                        {
                            try
                            {
                                // All cleaning finishes before the listing below, so files
                                // downloaded by one rule are never removed by another rule's
                                // clean-up.
                                DirectoryHelper.DeleteTree(target, false, 2000);
                            }
                            catch (Exception ex)
                            {
                                throw new TransportException($"An error occurred while deleting the folder '{target}' when processing server to agent workspace rule '{rule.Line}'", ex);
                            }
                        }
                    }
                }


                SftpItemCollection foundItems;
                try
                {
                    // Lists the whole server workspace in one recursive call starting at the root;
                    // every later step works from this snapshot.
                    foundItems = _client.GetItems("\\", Rebex.IO.TraversalMode.Recursive);
                }
                catch (SftpException ex)
                {
                    var errCode = ex.Code.ToString();
                    throw new TransportException("An STFP error with error code " + errCode + " occurred when attempting to get a list of items in the server workspace. Message: " + ex.Message, ex);
                }
                catch (Exception ex)
                {
                    throw new TransportException("An error occurred when attempting to get a list of items in the server workspace. Message: " + ex.Message, ex);
                }

                foreach (var fs in foundItems)
                {
                    if (StopRequested) return;

                    // Skips the "." and ".." entries that the listing can contain.
                    if (fs.Name.In("..", "."))
                        continue;

                    var filePath = fs.Path;

                    // Directory entries only create local folders; rules that map nothing to the
                    // folder leave it uncreated.
                    if (fs.IsDirectory)
                    {
                        CreateLocalDir(filePath, destination, rules);
                        continue;
                    }

                    // Returns one entry per rule key that received the file; an excluded or
                    // unmatched file returns an empty dictionary and adds no log lines.
                    var copiedFilesForRules = DownloadMatchingFile(filePath, destination, rules);
                    foreach (var rule in copiedFilesForRules)
                    {
                        if (StopRequested) return;
                        var logMessage = $@"{filePath} -> {rule.Value}";
                        if (loggedFiles.TryGetValue(rule.Key, out var files))
                            files.Add(logMessage);
                        else
                            loggedFiles.Add(rule.Key, new List<string>() { logMessage });
                    }
                }

                if (StopRequested) return;

                if (_logFiles)
                    LogFiles(loggedFiles);

                // Cleared only after a full, unstopped pass.
                _cleanRulesExecuted.Clear();
            }
            catch (TransportException)
            {
                // Rethrown unchanged so messages built further down are not wrapped a second time
                // by the handlers below.
                throw;
            }
            catch (SftpException ex)
            {
                var errCode = ex.Code.ToString();
                throw new TransportException("An STFP error with error code " + errCode + " occurred when attempting to copy files from the server to the agent. Message: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new TransportException("An error occurred when attempting to copy files from the server to the agent. Message: " + ex.Message, ex);
            }
            finally
            {
                // Runs on success, on stop and on every error after login.
                Disconnect();
            }

            Log.Write.Debug(_logCategory, "Finished copying workspace files from server to agent destination " + destination + " using SSH.");
        }

        /// <summary>
        /// A general method for logging data the output of dealing with connections, cleaning, copying and logging for SFTP File transfers
        ///
        /// Formatting of the output will be grouped by workspace rule and then logged in batches to prevent spamming the build log with 100,000s of lines
        /// But there was a need to just see list of files found in each workspace rule 
        ///
        /// </summary>
        /// <param name="loggedFiles"></param>
        /// <returns></returns>
        private void LogFiles(Dictionary<string, IList<string>> loggedFiles)
        {
            // An empty dictionary logs "0 files found." instead of any groups.
            if (loggedFiles.Keys.Count <= 0)
            {
                _workspaceCtx.LogMessage(MessageStatusType.Information, $"0 files found.");
                return;
            }


            // Each rule key becomes one message group, and each transferred file is one debug line
            // inside it.
            foreach (var ruleKey in loggedFiles.Keys)
            {
                var ruleFiles = loggedFiles[ruleKey];
                // A null list is skipped, so no empty group is started for it.
                if (ruleFiles == null) continue;
                _workspaceCtx.StartMessageGroup(ruleKey);
                foreach (var ruleFile in ruleFiles)
                {
                    _workspaceCtx.LogMessage(MessageStatusType.Debug, ruleFile);
                }

                _workspaceCtx.EndMessageGroup();
            }
        }

        #endregion Copy Files from SFTP Server to Agent

        #region Copy files from Agent to SFTP Server
        
        /// <summary>
        /// Mirrors CopyFilesFromServerToAgent in the other direction: it cleans remote folders,
        /// then walks the local source tree, creating remote folders and uploading matching files.
        /// An empty rule list or source returns before connecting.
        /// </summary>
        public void CopyFilesFromAgentToServer(string source, IEnumerable<WorkspaceRuleDTO> rules)
        {
            if(StopRequested) return;
            if (rules.IsNullOrEmpty() || string.IsNullOrEmpty(source))
                return;

            var connectionResult = Connect();
            if (!connectionResult.Success)
                throw new TransportException(connectionResult.ErrorMessage, connectionResult.Exception);

            var loginResult = Login();
            if (!loginResult.Success)
                throw new TransportException(loginResult.ErrorMessage, loginResult.Exception);

            try
            {
                var loggedFiles = new Dictionary<string, IList<string>>();

                foreach (var rule in rules)
                {
                    if (StopRequested) return;

                    var serverPattern = rule.ServerPattern;

                    // Strips the source prefix from the agent pattern in place, so the rule
                    // objects the caller passed in are changed for later use too.
                    if (rule.AgentPattern.StartsWith(source, StringComparison.OrdinalIgnoreCase))
                    {
                        rule.AgentPattern = rule.AgentPattern.Substring(source.Length);
                    }

                    // Root server patterns are never cleaned, so a clean rule cannot wipe the
                    // whole remote workspace.
                    if (rule.CleanTargetDirectory && !(serverPattern == "\\") && !(serverPattern == "/"))
                    {
                        var remoteDirectory = serverPattern;

                        // One leading separator is removed, so "/out" and "\out" both name the
                        // remote folder "out".
                        if (remoteDirectory.StartsWith("\\") || remoteDirectory.StartsWith("/"))
                            remoteDirectory = remoteDirectory.Substring(1);

                        try
                        {
                            // A missing remote folder is not an error; it just needs no deletion.
                            if (_client.DirectoryExists(remoteDirectory))
                                _client.Delete(remoteDirectory, Rebex.IO.TraversalMode.Recursive);
                        }
                        catch (SftpException ex)
                        {
                            var errCode = ex.Code.ToString();
                            throw new TransportException("An STFP error with error code " + errCode + " occurred when attempting to remove directory '" + remoteDirectory + "'. Message: " + ex.Message, ex);
                        }
                        catch (Exception ex)
                        {
                            throw new TransportException("An error code occurred when attempting to remove directory '" + remoteDirectory + "'. Message: " + ex.Message, ex);
                        }
                    }
                }

                // The enumeration is lazy, so the local tree is read while uploads run rather than
                // captured up front.
                var workspaceDirectory = new DirectoryInfo(source).EnumerateFileSystemInfos("*", System.IO.SearchOption.AllDirectories);


                foreach (var fileSystemObject in workspaceDirectory)
                {
                    if (StopRequested) return;

                    // Folders are handled by checking the Directory attribute bit, which works
                    // even when other attribute bits are set.
                    if ((fileSystemObject.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        CreateMatchingRemoteDir(fileSystemObject.FullName, source, rules);
                        continue;
                    }

                    var agentFilePath = fileSystemObject.FullName;
                    var copiedFilesForRules = UploadMatchingFile(agentFilePath, source, rules);

                    foreach (var rule in copiedFilesForRules)
                    {
                        if (StopRequested) return;
                        var logMessage = $"{rule.Value} <- {agentFilePath}";
                        if (loggedFiles.TryGetValue(rule.Key, out var files))
                            files.Add(logMessage);
                        else
                            loggedFiles.Add(rule.Key, new List<string> { logMessage });
                    }
                }

                if (StopRequested) return;

                if (_logFiles)
                    LogFiles(loggedFiles);
            }
            catch (TransportException)
            {
                throw;
            }
            catch (SftpException ex)
            {
                var errCode = ex.Code.ToString();
                throw new TransportException("An STFP error with error code " + errCode + " occurred when attempting to copy files from the agent to the server. Message: " + ex.Message, ex);
            }
            catch (Exception ex)
            {
                throw new TransportException("An error occurred when attempting to copy files from the agent to the server. Message: " + ex.ToDetailedString(), ex);
            }
            finally
            {
                // Emptied so that a later call on this instance checks the remote folders again
                // instead of trusting entries from this session.
                _existingFolders.Clear();
                Disconnect();
            }

        }

        /// <summary>
        /// Uploads one local file once for each rule whose agent pattern matches its path relative
        /// to sourceDir, and returns the remote path per rule key. A file hit by any exclude rule
        /// is not uploaded at all.
        /// </summary>
        private Dictionary<string, string> UploadMatchingFile(string file, string sourceDir, IEnumerable<WorkspaceRuleDTO> rules)
        {
            var useLongRuleId = false;
            var useShortRuleId = false;
            var _rules = rules.ToList();
            // Rule keys normally come from ToString; if two rules share that text the short
            // identifying string is used, and if those collide too, the long one, so each key
            // stays unique in the log groups.
            if (_rules.Count > 0)
            {
                useShortRuleId = CheckForDuplicateRuleNames(_rules);
                if (useShortRuleId)
                {
                    useLongRuleId = CheckForDuplicateRuleNames(_rules, true);
                }
            }

            // Removes the source folder text without regard to case, e.g. "C:\Ws\src\a.cs" with
            // source "c:\ws" becomes "\src\a.cs".
            var relAgentPath = file.Replace(sourceDir, string.Empty, StringComparison.OrdinalIgnoreCase);
            var ret = new Dictionary<string, string>();
            // Surrounding whitespace and separators are trimmed before matching because the ant
            // patterns are compared against relative paths.
            var trimmedFilePath = relAgentPath.Trim().Trim('/', '\\');

            if (CheckForExclude(trimmedFilePath, rules))
                return ret;
            foreach (var rule in _rules)
            {
                var antPattern = AntPattern.ConvertAntToRegexString(rule.AgentPattern);
                if (string.IsNullOrEmpty(antPattern) || !Regex.IsMatch(trimmedFilePath, antPattern, RegexOptions.IgnoreCase))
                    continue;

                string remote;
                // Flatten operators drop the folder structure: the file goes straight into the
                // server pattern folder under its own name.
                if (rule.Operator == RuleOperator.ATSCleanThenFlatten || rule.Operator == RuleOperator.ATSFlatten)
                    remote = Alphaleonis.Win32.Filesystem.Path.Combine(rule.ServerPattern, Alphaleonis.Win32.Filesystem.Path.GetFileName(file));
                else
                    remote = GetRelativePath(relAgentPath, rule.AgentPattern, rule.ServerPattern);

                try
                {
                    // Folders are created one level at a time before the upload.
                    var destDir = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(remote);
                    EnsureDirectoryExists(destDir);
                    _client.PutFile(file, remote);
                }
                catch (SftpException ex)
                {
                    var eCode = ex.Code.ToString();
                    throw new TransportException("An SFTP error with error code " + eCode + " occurred when attempting to upload file '" + file + "' to '" + remote + "' for workspace rule '" + rule.Line + "'. Message: " + ex.Message, ex);
                }
                catch (Exception ex)
                {
                    throw new TransportException("An error occurred when attempting to upload file '" + file + "' to '" + remote + "' for workspace rule '" + rule.Line + "'. Message: " + ex.Message, ex);
                }

                var ruleKey = ((useLongRuleId) ? rule.ToLongIdentifyingString() : ((useShortRuleId) ? rule.ToShortIdentifyingString() : rule.ToString()));
                // When a file matches several rules with the same key, the latest rule's remote
                // path replaces the earlier one under that key.
                if (!ret.TryGetValue(ruleKey, out var remoteResult) || remote != remoteResult)
                {
                    ret[ruleKey] = remote;
                }
            }

            return ret;
        }

        /// <summary>
        /// Creates each missing level of a remote folder path from the top down, using
        /// _existingFolders to skip levels this instance has already created.
        /// </summary>
        private void EnsureDirectoryExists(string targetFolderPath)
        {
            // Both separators are accepted, and empty parts from a leading, trailing or doubled
            // separator are skipped, e.g. "/a\b//c" is checked as "a", "a\b", "a\b\c".
            var pathParts = targetFolderPath.Split(Alphaleonis.Win32.Filesystem.Path.DirectorySeparatorChar, Alphaleonis.Win32.Filesystem.Path.AltDirectorySeparatorChar);
            var currentPath = string.Empty;
            for (var i = 0; i < pathParts.Length; i++)
            {
                var currentFolder = pathParts[i];
                if (string.IsNullOrEmpty(currentFolder))
                    continue;
                // The path is built up step by step, so each level is checked or created before
                // its children.
                currentPath = Alphaleonis.Win32.Filesystem.Path.Combine(currentPath, currentFolder);
                if (_existingFolders.Contains(currentPath))
                    continue;

                // Only folders created here are added to the cache.
                if (_client.DirectoryExists(currentPath))
                    continue;

                _client.CreateDirectory(currentPath);
                _existingFolders.Add(currentPath);
            }
        }

        /// <summary>
        /// Creates the remote counterpart of a local folder for every non-flatten rule whose agent
        /// pattern matches the folder's relative path.
        /// </summary>
        private void CreateMatchingRemoteDir(string path, string sourceDir, IEnumerable<WorkspaceRuleDTO> rules)
        {
            foreach (var rule in rules)
            {
                // Flatten rules put files straight into the server pattern folder, so the local
                // folder structure is not copied for them.
                if (rule.Operator == RuleOperator.ATSCleanThenFlatten ||
                    rule.Operator == RuleOperator.ATSFlatten)
                {
                    continue;
                }

                var antPattern = AntPattern.ConvertAntToRegexString(rule.AgentPattern);
                if (string.IsNullOrEmpty(antPattern))
                    continue;

                // Every case-insensitive occurrence of the source folder is removed, then the ends
                // are trimmed of separators, e.g. "C:\Ws\lib\x" with source "C:\Ws" becomes
                // "lib\x".
                var directoryTrimmedPath = path
                    .Replace(sourceDir, string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Trim('/', '\\');

                if (!Regex.IsMatch(directoryTrimmedPath, antPattern, RegexOptions.IgnoreCase))
                    continue;

                // A folder matching several rules is created once per rule, and
                // EnsureDirectoryExists skips levels already made.
                var remotePath = GetRelativePath(directoryTrimmedPath, rule.AgentPattern, rule.ServerPattern);

                try
                {
                    EnsureDirectoryExists(remotePath);
                }
                catch (SftpException ex)
                {
                    var eCode = ex.Code.ToString();
                    throw new TransportException("An STFP error with error code " + eCode + " occurred when attempting to create directory '" + remotePath + "' for workspace rule '" + rule.Line + ". Message: " + ex.Message);
                }
                catch (Exception ex)
                {
                    throw new TransportException("An error occurred when attempting to create directory '" + remotePath + "' for workspace rule '" + rule.Line + ". Message: " + ex.Message);
                }
            }
        }

        #endregion Copy files from Agent to SFTP Server

        #region Utilties

        /// <summary>
        /// Downloads one server file once for each rule whose server pattern matches, and returns
        /// the local path per rule key. A matching exclude rule stops the download entirely, and a
        /// target outside the destination is logged and skipped for that rule only.
        /// </summary>
        private Dictionary<string, string> DownloadMatchingFile(string filePath, string destinationFolder, IEnumerable<WorkspaceRuleDTO> rules)
        {
            var useLongRuleId = false;
            var useShortRuleId = false;
            var _rules = rules.ToList();
            // With one rule there can be no duplicate names, so ToString is always used for the
            // key.
            if (_rules.Count > 1)
            {
                useShortRuleId = CheckForDuplicateRuleNames(_rules);
                if (useShortRuleId)
                {
                    useLongRuleId = CheckForDuplicateRuleNames(_rules, true);
                }
            }

            var ret = new Dictionary<string, string>();
            var trimmedPath = filePath.Trim().Trim('/', '\\');

            if (CheckForExclude(trimmedPath, _rules))
                return ret;

            foreach (var rule in _rules)
            {
                // Matching uses the server pattern here, the mirror of UploadMatchingFile, which
                // matches on the agent pattern.
                var antPattern = AntPattern.ConvertAntToRegexString(rule.ServerPattern);
                if (string.IsNullOrEmpty(antPattern) || !Regex.IsMatch(trimmedPath, antPattern, RegexOptions.IgnoreCase))
                    continue;

                string local;
                // Flatten rules place the file directly in the agent pattern folder under the
                // destination, using only its file name.
                if (rule.Operator == RuleOperator.STACleanThenFlatten || rule.Operator == RuleOperator.STAFlatten)
                    local = Alphaleonis.Win32.Filesystem.Path.Combine(destinationFolder, rule.AgentPattern.Trim('/', '\\'), Alphaleonis.Win32.Filesystem.Path.GetFileName(filePath));
                else
                {
                    // Non-flatten rules keep the path below the pattern's fixed folder, with that
                    // folder replaced by the agent pattern.
                    var localCombined = GetRelativePath(filePath, rule.ServerPattern, rule.AgentPattern);
                    local = Alphaleonis.Win32.Filesystem.Path.Combine(destinationFolder, localCombined.Trim('/', '\\'));
                }

                // This check runs after the path is built, so patterns with ".." that climb out of
                // the workspace cannot write outside it.
                if (!local.PathIsSubPathOf(destinationFolder))
                {
                    _workspaceCtx.LogMessage(MessageStatusType.Error, $"File '{filePath}' for workspace rule '{rule.Line}' resolves to a path outside the workspace.");
                    continue;
                }

                var destDir = Alphaleonis.Win32.Filesystem.Path.GetDirectoryName(local);
                try
                {
                    // Creates the whole local folder chain first, so the download does not fail on
                    // a missing parent.
                    Directory.CreateDirectory(destDir);
                    _client.GetFile(filePath, local);
                }
                catch (SftpException ex)
                {
                    var eCode = ex.Code.ToString();
                    throw new TransportException("An STFP error with error code " + eCode + " occurred when attempting to download the file " + filePath + " to '" + destDir + "' for workspace rule '" + rule.Line + ". Message: " + ex.Message);
                }
                catch (Exception ex)
                {
                    throw new TransportException("An error occurred when attempting to download the file " + filePath + " to '" + destDir + "' for workspace rule '" + rule.Line + ". Message: " + ex.Message);
                }

                // Same key choice and replacement rule as in UploadMatchingFile.
                var ruleKey = ((useLongRuleId) ? rule.ToLongIdentifyingString() : ((useShortRuleId) ? rule.ToShortIdentifyingString() : rule.ToString()));
                if (!ret.TryGetValue(ruleKey, out string localResult) || local != localResult)
                {
                    ret[ruleKey] = local;
                }
            }

            return ret;
        }

        /// <summary>
        /// Reports whether any two rules give the same identifying text; the flag selects the short
        /// identifying string instead of ToString.
        /// </summary>
        private static bool CheckForDuplicateRuleNames(IList<WorkspaceRuleDTO> rules, bool useShortRuleId = false)
        {
            var hs = new HashSet<string>();
            var found = false;
            foreach (var r in rules)
            {
                // E.g. texts "A", "B", "A" return true; the loop keeps going after a hit, but the
                // result cannot change.
                var str = useShortRuleId ? r.ToShortIdentifyingString() : r.ToString();
                if (hs.Contains(str))
                {
                    found = true;
                    continue;
                }
                hs.Add(str);
            }
            return found;
        }

        /// <summary>
        /// Returns true when any exclude rule's pattern matches the path; include rules that match
        /// are passed over, so the order of rules does not matter.
        /// </summary>
        private static bool CheckForExclude(string trimmedFilePath, IEnumerable<WorkspaceRuleDTO> rules)
        {
            foreach (var rule in rules)
            {
                // Picks the side by each rule's operator: server-to-agent rules match on the
                // server pattern, all others on the agent pattern.
                var antPattern = AntPattern.ConvertAntToRegexString(WorkspaceRuleHelper.IsServerToAgent(rule.Operator) ? rule.ServerPattern : rule.AgentPattern);
                if (string.IsNullOrEmpty(antPattern) || !Regex.IsMatch(trimmedFilePath, antPattern, RegexOptions.IgnoreCase))
                    continue;

                if (rule.IsExclude)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the local counterpart of a server folder for each rule whose server pattern
        /// matches it, keeping every folder inside the destination.
        /// </summary>
        private void CreateLocalDir(string path, string destination, IEnumerable<WorkspaceRuleDTO> rules)
        {
            var trimmedFilePath = path.Trim('/', '\\');

            foreach (var rule in rules)
            {
                var pattern = AntPattern.ConvertAntToRegexString(rule.ServerPattern);
                if (string.IsNullOrEmpty(pattern))
                    continue;

                if (!FileMatcher.DirMatches(trimmedFilePath, string.Empty, new[] { pattern }))
                    continue;

                // Uses the untrimmed server path, because GetRelativePath trims the separators
                // from its result.
                var relSourcePath = GetRelativePath(path, rule.ServerPattern, rule.AgentPattern);
                var destinationFolder = Alphaleonis.Win32.Filesystem.Path.Combine(destination, relSourcePath);

                // A mapped folder outside the destination is logged as an error and skipped; later
                // rules are still tried.
                if (!destinationFolder.PathIsSubPathOf(destination))
                {
                    _workspaceCtx.LogMessage(MessageStatusType.Error, $"Agent pattern '{rule.AgentPattern}' in workspace rule '{rule.Line}' contains a relative path which resolves to a path outside the workspace.");
                    continue;
                }

                try
                {
                    // The existence check avoids a create call when the folder is already there.
                    if (!Directory.Exists(destinationFolder))
                        Directory.CreateDirectory(destinationFolder);
                }
                catch (Exception ex)
                {
                    throw new TransportException("An error occurred when attempting to create a folder '" + destinationFolder + "' for workspace rule '" + rule.Line + ". Message: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Replaces the non-wildcard folder part of the source pattern in the path with the destination pattern
        /// </summary>
        /// <param name="path">file path to test against folder.  i.e. -> diplodocus/Phase.cs </param>
        /// <param name="sourcePattern">split path from.  i.e. -> **/Diplodocus/**/*.*</param>
        /// <param name="destinationPattern">string to replace the split part with.  i.e. -> Legacy/app</param>
        /// <returns>relative path i.e  Legacy/app/Phase.cs</returns>
        private static string GetRelativePath(string path, string sourcePattern, string destinationPattern)
        {
            // All three inputs are changed to backslashes so that the replacement below compares
            // like with like.
            var agentPath = path.Replace("/", @"\");
            var agentPattern = sourcePattern.Replace("/", @"\");
            var serverPattern = destinationPattern.Replace("/", @"\");

            // If no fixed folder comes before the first wildcard, the path is treated as sitting
            // at the root.
            var spiltOutPath = PathUtilities.GetDirectoryNameWithoutWildcard(agentPattern);
            if (spiltOutPath == string.Empty)
                spiltOutPath = @"\";

            string relativeServerPath;
            // At the root the destination pattern is simply put in front of the path.
            if (spiltOutPath == @"\" || spiltOutPath == "/")
            {
                relativeServerPath = PathUtilities.Combine(serverPattern, agentPath);
            }
            else
            {
                // Otherwise every case-insensitive occurrence of the fixed folder is swapped for
                // the destination, e.g. fixed folder "src", path "src\a.cs" and destination "lib"
                // give "lib\a.cs".
                relativeServerPath = agentPath.Replace(spiltOutPath, serverPattern, StringComparison.OrdinalIgnoreCase);
            }

            // Callers combine the result with a base folder, so separators at either end are
            // removed.
            relativeServerPath = relativeServerPath.Trim('/', '\\');

            return relativeServerPath;
        }
        #endregion

        #region SFTP Client events

        /// <summary>
        /// Sets up one Sftp client for the life of this instance, with transfer settings,
        /// password-only authentication, logging handlers and a timeout; Dispose undoes the handler
        /// hookup.
        /// </summary>
        private void InitialiseClient()
        {

            _client = new Sftp();
            // Larger download buffers cut the number of round trips for big files.
            _client.Settings.DownloadBufferSize = 32768; //default is 8192
            _client.Settings.UseLargeBuffers = true;
            // Asks the client to restore both item date-times on transferred files.
            _client.Settings.RestoreDateTime = ItemDateTimes.Both;
            var sshParams = _client.Settings.SshParameters;
            // Applies the shared SSH settings through the reference before authentication is
            // narrowed to password only.
            Continua.Shared.SSH.SSHSettings.SetCommonSshParameters(ref sshParams);

            sshParams.AuthenticationMethods = SshAuthenticationMethod.Password;

            _client.AuthenticationRequest += Client_AuthenticationRequest;
            _client.BannerReceived += Client_BannerReceived;
            _client.CommandSent += Client_CommandSent;
            _client.ProblemDetected += Client_ProblemDetected;
            _client.ResponseRead += Client_ResponseRead;
            // Converts seconds to milliseconds, e.g. the default 30 gives 30000.
            _client.Timeout = _connectionTimeoutInSeconds * 1000;
        }

        /// <summary>
        /// These handlers only write the client's traffic, banners, problems and authentication
        /// prompts to the debug log; none of them changes the transfer.
        /// </summary>
        private void Client_ResponseRead(object sender, SftpResponseReadEventArgs e)
        {
            Log.Write.Debug(_logCategory, "SSH response read: " + e.Response);
        }

        private void Client_CommandSent(object sender, SftpCommandSentEventArgs e)
        {
            Log.Write.Debug(_logCategory, "SSH command sent: " + e.Command);
        }

        private void Client_BannerReceived(object sender, SshMessageEventArgs e)
        {
            Log.Write.Debug(_logCategory, "SSH banner received: " + e.Message);
        }

        private void Client_ProblemDetected(object sender, SftpProblemDetectedEventArgs e)
        {
            Log.Write.Debug(_logCategory, $"A SSH problem was detected while {e.Action}. Problem Type: '{Enum.GetName(typeof(Rebex.IO.TransferProblemType), e.ProblemType)}'. Error Message: {e.Exception?.Message ?? "None"}");
        }

        private void Client_AuthenticationRequest(object sender, SshAuthenticationRequestEventArgs e)
        {
            Log.Write.Debug(_logCategory, "SSH authentication request for server '" + e.Name + "' with instructions " + e.Instructions);
        }

        /// <summary>
        /// Called from the finally blocks of both copy methods, so each copy opens and closes its
        /// own session.
        /// </summary>
        private void Disconnect()
        {
            _client.Disconnect();
            Log.Write.Debug(_logCategory, "SSH client disconnected from SSH server at host '{0}' and port '{1}'.", _server, _port);
        }
        /// <summary>
        /// Detaches every handler added in InitialiseClient before disposing the client, so no
        /// logging callback reaches this instance afterwards; it does not call Disconnect.
        /// </summary>
        public void Dispose()
        {
            _client.AuthenticationRequest -= Client_AuthenticationRequest;
            _client.BannerReceived -= Client_BannerReceived;
            _client.CommandSent -= Client_CommandSent;
            _client.ProblemDetected -= Client_ProblemDetected;
            _client.ResponseRead -= Client_ResponseRead;
            _client.Dispose();
        }

        #endregion SFTP Client events        
    }
}
