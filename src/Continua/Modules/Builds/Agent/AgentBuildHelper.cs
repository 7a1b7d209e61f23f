/*
 * Prepares a build's workspace on an agent and provides the variables and descriptors used to
 * expand workspace and repository rule expressions. LoadProperties must run before
 * CreateDescriptors, which throws until agent properties are set. InitialiseWorkspaceOnAgent
 * drives the main sync: it builds descriptors, copies metadata and Mercurial changeset data,
 * expands the remaining rules, syncs repository sources through SyncSourceFromServer, then copies
 * plain and archive rules and extracts the downloaded archives. Repository rules are grouped per
 * build repository by resolving their leading $Source token, kept inside the workspace, and copied
 * with exclude patterns taken from exclude rules. Compiled archive-filter regexes live in a
 * static, lock-guarded cache shared by every instance, while the variable namespace is created
 * lazily per instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Continua.Modules.Builds.Agent.FileSync;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Querying;
using Continua.Modules.Builds.Descriptors;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Shared.Configuration;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.PropertyCollectors.DTO;
using Continua.Stepping.Common;
using Continua.Stepping.Variables.Descriptors;
using Continua.Shared.Utils;
using Continua.Shared.Variables;

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Stop state comes from the shared cancellation token source (IsStopRequested), not from the
    /// IStoppable passed in; that object is only handed on to each AgentRepositoryHelper this class
    /// creates.
    /// </summary>
    public class AgentBuildHelper : IStoppable, IAgentBuildHelper
    {
        /// <summary>
        /// Keyed by the regex text produced from an Ant pattern, not by the Ant pattern itself, and
        /// never pruned, so each distinct filter compiles once per process.
        /// </summary>
        private static readonly Dictionary<string, Regex> _patternRegExDictionary = new Dictionary<string, Regex>();
        /// <summary>
        /// Group 1 takes everything from a leading '$' up to the last '$' (greedy), any run of
        /// slashes after it is skipped, and group 2 is the rest. For example
        /// "$Source.Repo1$\build\*.zip" gives "$Source.Repo1$" and "build\*.zip". A pattern not
        /// starting with '$' does not match.
        /// </summary>
        private static readonly Regex _serverPatternRegEx = new Regex(@"(^\$.*\$)(?:\\|/)*(.*)", RegexOptions.Compiled);
        /// <summary>
        /// Like _serverPatternRegEx but leading delimiters stay in group 2, so
        /// "$Source.Repo1$\docs\" gives "\docs\"; GetExcludePatternsForRepositoryRule trims them
        /// afterwards.
        /// </summary>
        private static readonly Regex _excludeServerPatternRegex = new Regex(@"^(\$.*\$)(.*)", RegexOptions.Compiled);
        /// <summary>
        /// Case-insensitive; allows leading whitespace and matches either "$Source$" or
        /// "$Source.&lt;name&gt;$" where the name has no whitespace or '$'. For
        /// "$Source.Repo1$\src" group 1 is "$Source.Repo1$" and group 2 is "\src".
        /// </summary>
        private static readonly Regex _buildRepoRegex = new Regex(@"^\s*(\$Source(?:\.[^\s\$]+)?\$)(.*)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        private readonly AgentExecutionContextDTO _actionContext;
        private readonly IStoppable _stoppable;
        private readonly CancellationTokenSource _cancelTokenSource;
        /// <summary>
        /// Filled lazily by BuildVariableNamespace. If no namespace is found in the workspace it
        /// stays null, so the next access tries to create it again.
        /// </summary>
        private VariableNamespace _variableNamespace;
        private readonly ILogger _log;
        /// <summary>
        /// Null until LoadProperties runs; CreateDescriptors refuses to work while it is null.
        /// </summary>
        private IList<PropertyDTO> _agentProperties;
        /// <summary>
        /// Cleared on every LoadProperties call so cached agent descriptors cannot outlive the
        /// property set they were built from.
        /// </summary>
        private readonly IAgentDescriptorCache _agentDescriptorCache;

        /// <summary>
        /// Only stores its arguments; no file or network work happens until a sync or descriptor
        /// method is called.
        /// </summary>
        internal AgentBuildHelper(IStoppable stoppable, AgentExecutionContextDTO actionContext, CancellationTokenSource cancelTokenSource, ILogger log, IAgentDescriptorCache agentDescriptorCache)
        {
            _actionContext = actionContext;
            _stoppable = stoppable;
            _cancelTokenSource = cancelTokenSource;
            _log = log;
            _variableNamespace = null;
            _agentProperties = null;
            _agentDescriptorCache = agentDescriptorCache;
        }

        /// <summary>
        /// Merges properties into one list. Controller properties go in first and the execution
        /// context's agent properties overwrite any with the same key, ignoring case: if the
        /// controller has "OS" and the context has "os", only the context's entry remains. A null
        /// controller contributes nothing. Without an execution context the controller list is used
        /// as is, with no de-duplication.
        /// </summary>
        public void LoadProperties(IAgentBuildController agentBuildController)
        {
            List<PropertyDTO> collectedProperties = agentBuildController == null ? new List<PropertyDTO>() : new List<PropertyDTO>(agentBuildController.PropertyList);

            if (_actionContext != null)
            {
                Dictionary<string, PropertyDTO> propDictionary = new Dictionary<string, PropertyDTO>(StringComparer.InvariantCultureIgnoreCase);

                foreach (PropertyDTO property in collectedProperties)
                {
                    propDictionary[property.Key] = property;
                }

                foreach (PropertyDTO property in _actionContext.AgentProperties)
                {
                    propDictionary[property.Key] = property;
                }

                _agentProperties = propDictionary.Values.ToList();
            }
            else
            {
                _agentProperties = collectedProperties;
            }

            // Agent descriptors depend on _agentProperties, so any cached ones are dropped after
            // the list is replaced.
            _agentDescriptorCache.InvalidateAll();
        }

        #region IAgentBuildHelper Members

        /// <summary>
        /// The first access deserialises the namespace from the workspace folder, so the workspace
        /// variable files must already be on disk; InitialiseWorkspaceOnAgent copies them before
        /// its first use of this property.
        /// </summary>
        public VariableNamespace BuildVariableNamespace
        {
            get
            {
                if (_variableNamespace == null)
                {
                    _variableNamespace = CreateVariableNamespaces();
                }
                return _variableNamespace;
            }
        }

        /// <summary>
        /// Recomputed on each call from the build's short id; needs a non-null execution context.
        /// </summary>
        public string WorkspacePath => GetWorkspacePath(_actionContext.Build);

        public IList<PropertyDTO> AgentProperties => _agentProperties;

        #endregion

        #region IAgentBuildHelper Members

        /// <summary>
        /// Each call creates its own transport and disposes it as soon as the copy ends, so no
        /// connection is reused between syncs.
        /// </summary>
        public void SyncWorkspaceFromServer(TransportContextDTO context, IEnumerable<WorkspaceRuleDTO> rules, AgentWorkspaceSyncContext workspaceCtx, bool logWorkspaceFiles)
        {
            string workspacePath = WorkspacePath;

            using(IFileTransport fileTransport = FileTransportFactory.CreateTransport(context, workspaceCtx, logWorkspaceFiles))
            {
                _log.Debug(nameof(AgentBuildHelper), "SyncWorkspaceFromServer >> CopyFilesFromServerToAgent - workspacePath={0}", workspacePath);
                fileTransport.CopyFilesFromServerToAgent(rules, workspacePath);
            }
        }

        public void SyncWorkspaceToServer(TransportContextDTO context, IEnumerable<WorkspaceRuleDTO> rules, AgentWorkspaceSyncContext workspaceCtx, bool logWorkspaceFiles)
        {
            using (IFileTransport fileTransport = FileTransportFactory.CreateTransport(context, workspaceCtx, logWorkspaceFiles))
                fileTransport.CopyFilesFromAgentToServer(WorkspacePath, rules);
        }

        /// <summary>
        /// Builds a case-insensitive compiled regex and caches it by its text. The lock is released
        /// while compiling, so concurrent callers with the same text may each compile one, and the
        /// last one stored replaces the earlier. An ArgumentException becomes an
        /// InvalidPatternException that quotes the original pattern; failures are not cached, so a
        /// bad pattern fails again on every call.
        /// </summary>
        private static Regex CreateRegex(string regexStr, string originalPattern)
        {
            Regex regEx;

            // Compiled regexes are cached by regex text for the life of the process; the
            // dictionary is static and guarded by a lock, as concurrent stages share it.
            lock (_patternRegExDictionary)
            {
                if (_patternRegExDictionary.TryGetValue(regexStr, out regEx))
                {
                    return regEx;
                }
            }

            try
            {
                regEx = new Regex(regexStr, RegexOptions.IgnoreCase | RegexOptions.Compiled);

                // If it worked, then its good so far so store it so it only need be done once
                lock (_patternRegExDictionary)
                {
                    _patternRegExDictionary[regexStr] = regEx;
                }
            }
            catch (ArgumentException)
            {
                throw new InvalidPatternException("Cannot create regular expression from pattern: " + originalPattern);
            }

            return regEx;
        }

        private bool MatchArchiveFilterPattern(string relativeFilePath, string includePattern)
        {
            if (string.IsNullOrWhiteSpace(includePattern))
                return true;

            // Sanitise as SharpZipLib requires pattern to first not begin with a path delimiter
            if (includePattern.StartsWith("\\") || includePattern.StartsWith("/"))
                includePattern = includePattern.Substring(1);

            // Convert the pattern to a valid regular expression
            var regexStr = AntPattern.ConvertAntToRegexString(includePattern);

            if (string.IsNullOrEmpty(regexStr))
                return false;

            var regEx = CreateRegex(regexStr, includePattern);

            return regEx.IsMatch(relativeFilePath);
        }

        /// <summary>
        /// Selects which logging flag from the execution context applies and the word ("workspace"
        /// or "repository") used in messages.
        /// </summary>
        enum RuleType
        {
            Workspace = 0,
            Repository = 1
        }

        /// <summary>
        /// For each archive rule, looks for zip files in the rule's temp folder under the
        /// workspace, extracts the files matching the rule's server filter into the agent
        /// destination, then deletes the temp folder. The zips must already have been copied there
        /// by a previous sync using the converted archive rules. The first extraction failure is
        /// logged once and rethrown, which stops the rest of the rules.
        /// </summary>
        private void ExtractServerArchives(IEnumerable<WorkspaceRuleDTO> validWorkspaceRules, RuleType ruleType, AgentWorkspaceSyncContext workspaceCtx)
        {
            bool logFiles = ruleType == RuleType.Workspace ? _actionContext.LogWorkspaceFiles : _actionContext.LogRepositoryFiles;
            // Gives "workspace" or "repository" for use in messages.
            string rule = ruleType.ToString().ToLower();

            if (!validWorkspaceRules.Any(r => r.ServerIsArchive))
                return;

            string workspacePath = WorkspacePath;

            foreach(WorkspaceRuleDTO archiveRule in validWorkspaceRules)
            {
                if (!archiveRule.ServerIsArchive)
                    continue;

                // determine temp folder where files are downloaded 
                string tempFolder = PathUtilities.Combine(workspacePath, string.Format("{0}{1}", "__ci_archive_", archiveRule.Id));

                // Stays null if the rule fails before matching, which the temp-folder warning in
                // the finally block checks.
                IList<string> zips = null;

                if (logFiles)
                    workspaceCtx.StartMessageGroup(archiveRule.ToString());

                // Set when the inner catch has already written an error for a specific zip, so the
                // outer catch does not log the same failure again.
                bool isExceptionLogged = false;
                try
                {
                    // AgentPattern may contain ".." segments, so the combined path is checked
                    // against the workspace before anything is deleted or written.
                    string destination = PathUtilities.Combine(workspacePath, archiveRule.AgentPattern);

                    // check destination is within the workspace
                    if (!PathUtilities.PathIsSubPathOf(destination, WorkspacePath))
                    {
                        workspaceCtx.LogMessage(MessageStatusType.Error, $"Agent pattern '{archiveRule.AgentPattern}' in {rule} rule '{archiveRule.Line}' contains a relative path which resolves to a path outside of the workspace.");
                        // Leaving through continue still runs the finally block, so the temp
                        // folder is removed and the message group is closed for a rejected rule
                        // too.
                        continue;
                    }

                    // if target directory is set to be cleaned then clean it and the sub folders
                    if (archiveRule.CleanTargetDirectory)
                    {
                        if (logFiles)
                            workspaceCtx.LogMessage(MessageStatusType.Information, $"Cleaning target directory '{destination}'.");

                        // A failed clean is only logged; extraction still goes ahead into whatever
                        // remains in the destination.
                        try
                        {
                            // wait a maximum of 2 seconds for folder deletion
                            DirectoryHelper.DeleteTree(destination, false, 2000);
                        }
                        catch(Exception cleanException)
                        {
                            workspaceCtx.LogMessage(MessageStatusType.Error, $"An error occurred while cleaning target directory '{destination}': {cleanException.Message}. Continuing to extract files...");
                        }
                    }

                    // get the list of zip files we need to extract
                    var pattern = new List<string> { archiveRule.ServerPattern };

                    // Only the temp folder is searched, so the rule's server pattern is matched
                    // against zip paths relative to that folder rather than the workspace.
                    using (FileMatcher matcher = new FileMatcher())
                        zips = matcher.GetMatches(pattern, null, tempFolder);

                    if (zips.Count < 1 && logFiles)
                        workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, "0 zip files found.");

                    // Determine if the folder structure contained within the zip file should be preserved
                    string rootFolderFilter = string.Empty;
                    // With no server filter the root folder filter stays empty.
                    if (!string.IsNullOrWhiteSpace(archiveRule.ServerFilter))
                        rootFolderFilter = PathUtilities.GetDirectoryNameWithoutWildcard(archiveRule.ServerFilter);

                    // process each zip file matching our pattern
                    foreach (string zipFile in zips)
                    {
                        if (logFiles)
                        {
                            // Shows the zip path relative to the temp folder when it lies inside
                            // it, for example ".../__ci_archive_7/out/a.zip" is shown from
                            // "out/a.zip"; otherwise the full path is shown.
                            string relativeZipFilePath = zipFile.StartsWith(tempFolder) ? zipFile.Substring(tempFolder.Length).AddLeadingPathDelimiter() : zipFile;
                            workspaceCtx.StartMessageGroup($"Extracting files matching pattern '{archiveRule.ServerFilter}' from archive '{relativeZipFilePath}'.");
                        }
                          
                        try
                        {
                            // A result below one means nothing matched the filter. Progress
                            // messages from extraction go to the sync log only when logging for
                            // this rule type is on.
                            if (ZipCompression.ExtractSetOfFiles(zipFile, rootFolderFilter, destination, archiveRule.ServerFilter, MatchArchiveFilterPattern, archiveRule.PreservePaths, (message) => { if (logFiles) workspaceCtx.LogMessage(MessageStatusType.Information, message); }) < 1 && logFiles)
                                workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, "0 files extracted.");
                        }
                        catch (Exception zipExtractException)
                        {
                            workspaceCtx.LogMessage(MessageStatusType.Error, $"An error occurred while extracting archive '{zipFile}': {zipExtractException.Message}.");
                            isExceptionLogged = true;
                            // Rethrowing here skips the rest of this rule's zips; the outer catch
                            // rethrows again, so later archive rules are not processed.
                            throw;
                        }
                        finally
                        {
                            if (logFiles)
                                workspaceCtx.EndMessageGroup();
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!isExceptionLogged)
                        workspaceCtx.LogMessage(MessageStatusType.Error, $"An error occurred while running archive {rule} rule '{archiveRule}': {ex.Message}.");
                    throw;
                }
                finally
                {
                    try
                    {
                        // wait a maximum of 2 seconds to delete the temp folder
                        DirectoryHelper.DeleteTree(tempFolder, true, 2000);
                    }
                    catch(Exception deleteTempFolderException)
                    {
                        _log.Warning(nameof(AgentBuildHelper), $"Could not delete temporary archive folder {tempFolder} after extracting zip files{(zips == null ? string.Empty : " " + zips.ToCommaDelimitedEnglishSentance())} downloaded from server for archive {rule} rule {archiveRule}. Details: {deleteTempFolderException.Message}");
                    }

                    if (logFiles)
                        workspaceCtx.EndMessageGroup();
                }
            }
        }

        /// <summary>
        /// Empties the workspace folder before a requeued stage syncs again. Failure is not fatal:
        /// the folders, errors and locking processes are reported as display information and the
        /// sync continues over whatever is left.
        /// </summary>
        private void ClearWorkspace(AgentWorkspaceSyncContext workspaceCtx)
        {
            List<(string folder, Exception exception, List<string> lockedByProcesses)> deletionErrorInfo;

            // clean the workspace folder 

            if (!DirectoryHelper.TryCleanFolder(WorkspacePath, out deletionErrorInfo, null, null, true, retryDelayInMilliSeconds: 2000))
            {
                string errMsg = "The following exceptions occurred: \r\n";
                errMsg = DirectoryHelper.GetExceptionsMessage(deletionErrorInfo, errMsg);

                workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, $"Could not clean workspace while initialising workspace for requeued stage on the agent '{Environment.MachineName.ToLower()}': {errMsg}");
            } 
            
        }
        /// <summary>
        /// Runs the full server-to-agent sync in a fixed order: SSH key check, optional clear on
        /// requeue, metadata copy, Mercurial changeset data copy, rule expansion, repository
        /// sources, then workspace and archive rules. Each step checks for a stop request and ends
        /// the sync as unsuccessful without throwing. Errors end the sync as failed, are logged to
        /// the sync context and rethrown.
        /// </summary>
        public void InitialiseWorkspaceOnAgent(IAgentCallbackProxy proxy, TransportContextDTO source, Guid callId, bool requeued)
        {
            _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> Start");
            AgentWorkspaceSyncContext workspaceCtx = new AgentWorkspaceSyncContext(proxy, callId, WorkspaceSyncDirection.ServerToAgent, _cancelTokenSource);

            try
            {
                // Set only for a remote, non-SSH source whose path does not start with "\\"; it is
                // handed to EndSync on success.
                bool checkSSHServerKey = false;

                workspaceCtx.StartSync();

                workspaceCtx.LogMessage(MessageStatusType.Information, $"Started syncing files from the server '{AppConfig.Current.Endpoints.ServerHostName}' to the agent '{Environment.MachineName.ToLower()}'");

                if (!source.LocalAgent && !source.UseSSH && !source.UncPath.StartsWith(@"\\"))
                {
                    workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, $@"The server workspace path '{source.UncPath}' is not a UNC path. It is unlikely to be accessible from a remote agent. Ensure that the Data Share path in the server configuration file is set to the UNC path of a share on the server.");
                    checkSSHServerKey = true;
                }

                // This is a lazy query: the later Where calls re-run it, and ExpandRules changes
                // these same rule objects in place.
                IEnumerable<WorkspaceRuleDTO> rules = _actionContext.WorkspaceRules.Where(x => x.IsValid && WorkspaceRuleHelper.IsServerToAgent(x.Operator));

                // descriptors are used from now on
                Descriptor descriptor = CreateDescriptors();

                // Copy metadata
                IEnumerable<WorkspaceRuleDTO> metaRules = rules.Where(x => x.ServerPattern == @"__variables\*" || x.ServerPattern == @"**\_CI_ChangesetDetails.xml");

                // check we can connect to the SSH server
                if (_actionContext.TransportContext.UseSSH)
                {
                    // When the server key check fails the sync ends unsuccessfully and the method
                    // returns rather than throwing.
                    FuncResult trustFingerprint = SFTPTransport.CheckServerKeyForPlink(AppConfig.Current.Endpoints.ServerHostName, AppConfig.Current.Endpoints.ServerSSHPort);
                    if (!trustFingerprint.Success)
                    {
                        workspaceCtx.LogMessage(MessageStatusType.Error, trustFingerprint.ErrorMessage);
                        workspaceCtx.EndSync(false, false);
                        return;
                    }
                }

                _log.Debug(nameof(AgentBuildHelper), $"InitialiseWorkspaceOnAgent >> SyncWorkspaceFromServer - source={source}");            

                // Clearing happens before the first copy, so metadata and data copied afterwards
                // are not removed by it.
                if (requeued)
                    ClearWorkspace(workspaceCtx);

                SyncWorkspaceFromServer(source, metaRules, workspaceCtx, false);
                if (IsStopRequested)
                {
                    _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> Stop requested");
                    workspaceCtx.EndSync(false, false);
                    return;
                }

                // Sync mercurial uncommitted changes
                List<WorkspaceRuleDTO> uncommitedChangesRules = new List<WorkspaceRuleDTO>();

                // Synthetic rule that brings the Mercurial changeset data folder into the
                // workspace. CopyAnyChangesetDetailsXmlFileToRepositoryFolder reads from it per
                // repository, and SyncSourceFromServer deletes the folder when it finishes.
                WorkspaceRuleDTO rule = new WorkspaceRuleDTO();
                rule.ServerPattern = @"__mercurial_ci_changesetdata\**";
                rule.AgentPattern = "__mercurial_ci_changesetdata";
                rule.Operator = RuleOperator.STAPreserve;
                uncommitedChangesRules.Add(rule);

                SyncWorkspaceFromServer(source, uncommitedChangesRules, workspaceCtx, false);
                if (IsStopRequested)
                {
                    _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> Stop requested");
                    workspaceCtx.EndSync(false, false);
                    return;
                }

                // Copy all files
                var expansionEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(BuildVariableNamespace, true), descriptor, null, false, true, null);

                rules = rules.Where(x => x.ServerPattern != @"__variables\*" && x.ServerPattern != @"**\_CI_ChangesetDetails.xml");
                // Both patterns of each remaining rule are expanded in place and materialised into
                // a list, so later filters do not re-run the expansion.
                rules = ExpandRules(expansionEngine, rules, true);
                if (IsStopRequested)
                {
                    _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> Stop requested");
                    workspaceCtx.EndSync(false, false);
                    return;
                }

                // Copy repository working directories
                IEnumerable<WorkspaceRuleDTO> repoSourceRules = ExpandRules(expansionEngine, this._actionContext.WorkspaceRepositoryRules);
                _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> SyncSourceFromServer");
                SyncSourceFromServer(repoSourceRules, workspaceCtx);
                if (IsStopRequested)
                {
                    _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> Stop requested");
                    workspaceCtx.EndSync(false, false);
                    return;
                }

                bool logFiles = _actionContext.LogWorkspaceFiles;
                if (logFiles)
                    workspaceCtx.StartMessageGroup("Workspace Syncing");

                try
                {
                    if (logFiles)
                    {
                        var useText = @"Using UNC transport.";
                        if (source.UseSSH)
                            useText = @"Using SSH transport.";

                        workspaceCtx.LogMessage(MessageStatusType.Information, useText);
                        _log.Debug(nameof(AgentBuildHelper), "SyncWorkspaceFromServer >> CopyFilesFromServerToAgent - " + useText);
                    }

                    var archiveWorkspaceRules = rules.Where(x => x.ServerIsArchive).ToList();

                    // Despite its name, this starts as the non-archive rules; converted archive
                    // rules are appended below so one sync downloads both plain files and
                    // archives.
                    var workspaceRulesWithArchiving = rules.Where(x => !x.ServerIsArchive).ToList();

                    // add a workspace rule for the existing archives for the temp archiving process
                    _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> Adding workspace rules for archives");

                    foreach (WorkspaceRuleDTO archiveRule in archiveWorkspaceRules)
                    {
                        // Each archive rule is turned into an ordinary copy rule so its zip files
                        // come down with the main sync and ExtractServerArchives can unpack them
                        // afterwards.
                        WorkspaceRuleDTO workspaceRule = WorkspaceRuleHelper.ConvertArchiveRuleToWorkspaceRule(archiveRule, true);
                        workspaceRulesWithArchiving.Add(workspaceRule);
                    }

                    _log.Debug(nameof(AgentBuildHelper), $"InitialiseWorkspaceOnAgent >> SyncWorkspaceFromServer - source={source}");
                    SyncWorkspaceFromServer(source, workspaceRulesWithArchiving, workspaceCtx, logFiles);
                    if (IsStopRequested)
                    {
                        _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> Stop requested");
                        workspaceCtx.EndSync(false, false);
                        return;
                    }

                    _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> Extracting files from server archives downloaded to temporary folder");
                    // Runs after the sync so the zip files are already in the temp folders.
                    ExtractServerArchives(archiveWorkspaceRules, RuleType.Workspace, workspaceCtx);
                }
                finally
                {
                    // The group is closed even when the sync or extraction throws, keeping message
                    // groups balanced before the outer catch logs the error.
                    if (logFiles)
                        workspaceCtx.EndMessageGroup();
                    _log.Debug(nameof(AgentBuildHelper), "SyncWorkspaceFromServer >> End");
                }

                workspaceCtx.LogMessage(MessageStatusType.Success, $"Finished syncing files from the server '{AppConfig.Current.Endpoints.ServerHostName}' to the agent '{Environment.MachineName.ToLower()}'.");
                // Reached only when no step returned early or threw.
                workspaceCtx.EndSync(true, checkSSHServerKey);
            }
            catch (ProcessTerminatedException)
            {
                _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> ProcessTerminatedException");
                workspaceCtx.EndSync(false, false);
                throw;
            }
            catch (ExpressionException ex)
            {
                string msg = "An expression expansion error occurred while syncing files from the server to the agent. Details: " + ex.Message + ".";
                _log.Debug(nameof(AgentBuildHelper), $"InitialiseWorkspaceOnAgent >> ExpressionException: {msg}");
                workspaceCtx.LogMessage(MessageStatusType.Error, msg);
                workspaceCtx.EndSync(false, false);
                throw;
            }
            catch(TransportException ex)
            {
                string msg = "A transport error occurred while syncing files from the server to the agent. Details: " + ex.Message + ".";
                _log.Debug(nameof(AgentBuildHelper), $"InitialiseWorkspaceOnAgent >> TransportException: {msg}");
                workspaceCtx.LogMessage(MessageStatusType.Error, msg);
                workspaceCtx.EndSync(false, false);
                throw;
            }
            catch (Exception ex)
            {
                string msg = "An error occurred while syncing files from the server to the agent. Details: " + ex.ToDetailedString() + ".";
                _log.Debug(nameof(AgentBuildHelper), $"InitialiseWorkspaceOnAgent >> Exception: {msg}");
                workspaceCtx.LogMessage(MessageStatusType.Error, msg);
                workspaceCtx.EndSync(false, false);
                throw;
            }

            _log.Debug(nameof(AgentBuildHelper), "InitialiseWorkspaceOnAgent >> End");
        }

        /// <summary>
        /// Expands patterns in place on the given rule objects and returns the valid ones; invalid
        /// rules are dropped and a null input gives an empty list. Without expandBothRules only the
        /// side on the agent's end is expanded: AgentPattern for server-to-agent operators,
        /// ServerPattern otherwise. An archive rule's ServerFilter is always expanded.
        /// </summary>
        public static List<WorkspaceRuleDTO> ExpandRules(QueryExpansionEngine expansionEngine, IEnumerable<WorkspaceRuleDTO> wsRules, bool expandBothRules = false, bool throwOnError = false)
        {
            var scrubbedRules = new List<WorkspaceRuleDTO>();

            if (wsRules == null)
                return scrubbedRules;

            foreach(WorkspaceRuleDTO r in wsRules)
            {
                if(r.IsValid)
                {
                    if(expandBothRules)
                    {
                        r.AgentPattern = ExpandQuery(expansionEngine, r.AgentPattern, throwOnError);
                        r.ServerPattern = ExpandQuery(expansionEngine, r.ServerPattern, throwOnError);
                    }
                    else if (WorkspaceRuleHelper.IsServerToAgent(r.Operator))
                        r.AgentPattern = ExpandQuery(expansionEngine, r.AgentPattern, throwOnError);
                    else 
                        r.ServerPattern = ExpandQuery(expansionEngine, r.ServerPattern, throwOnError);

                    if (r.ServerIsArchive)
                        r.ServerFilter = ExpandQuery(expansionEngine, r.ServerFilter, throwOnError);

                    scrubbedRules.Add(r);
                }
            }

            return scrubbedRules;
        }

        /// <summary>
        /// Null, empty or whitespace queries come back unchanged, so optional patterns pass through
        /// without reaching the engine.
        /// </summary>
        private static string ExpandQuery(QueryExpansionEngine expansionEngine, string query, bool throwOnError = false)
        {
            if (string.IsNullOrWhiteSpace(query))
                return query;

            return expansionEngine.Expand(query, throwOnError).ToString();
        }

        /// <summary>
        /// For each build repository named by the rules, syncs the repository cache, copies files
        /// for each standard rule into the workspace (skipping anything an exclude rule targets),
        /// then extracts the repository's archive rules. The Mercurial changeset data folder is
        /// deleted afterwards. A stop request ends processing between repositories without
        /// throwing.
        /// </summary>
        private void SyncSourceFromServer(IEnumerable<WorkspaceRuleDTO> rules, AgentWorkspaceSyncContext workspaceCtx)
        {
            _log.Debug(nameof(AgentBuildHelper), "SyncSourceFromServer >> Start");
            if (workspaceCtx.StopRequested)
                return;

            bool logFiles = _actionContext.LogRepositoryFiles;
            bool sourcesCopied = false;
            string workspacePath = WorkspacePath;

            try
            {
                if (logFiles)
                {
                    workspaceCtx.StartMessageGroup("Repository Syncing");

                    var useText = @"Using UNC transport.";
                    if (_actionContext.TransportContext.UseSSH)
                        useText = @"Using SSH transport.";

                    workspaceCtx.LogMessage(MessageStatusType.Information, useText);
                }

                // Returning here still runs the finally block, which reports "No repositories
                // synced" and closes the group when logging is on.
                if (_actionContext.BuildRepositories.Count < 1)
                {
                    if (logFiles)
                        workspaceCtx.LogMessage(MessageStatusType.Information, @"Skipping repository rules as no repositories are associated with this configuration.");
                    return;
                }

                // get all the repository rules so we don't expand the expressions for each repository
                var repositoryRules = GetRepositoryRules(rules);
                _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> Number of repository rules = {repositoryRules.Count}");

                // each iteration processes a whole build repository
                foreach (Guid repoId in repositoryRules.Keys)
                {
                    if (workspaceCtx.StopRequested)
                        return;

                    BuildRepositoryDTO buildRepository = _actionContext.BuildRepositories.FirstOrDefault(x => x.Id == repoId);

                    // A rule naming an id the context does not know is reported and skipped, not
                    // treated as an error.
                    if (buildRepository == null)
                    {
                        string msg = $"Repository with id '{repoId}' was not found when syncing.";
                        _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> {msg}");
                        workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, msg);
                        continue;
                    }

                    if (!buildRepository.Enabled)
                    {
                        string msg = $"Repository '{buildRepository.Name}' excluded from syncing as it is currently disabled.";
                        _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> {msg}");
                        if (logFiles)
                            workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, msg);

                        continue;
                    }

                    if (!buildRepository.CheckoutFiles)
                    {
                        string msg = $"Repository '{buildRepository.Name}' excluded from syncing as the 'checkout files to workspace' option is currently not set.";
                        _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> {msg}");
                        if (logFiles)
                            workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, msg);
                        continue;
                    }

                    // order by the non exclude rules first then the exclude ones
                    // get the standard repository rules
                    var buildRepositoryRules = repositoryRules[repoId].Where(x => !x.IsExclude);
                    
                    // get the exclude rules for targeting archives
                    var archiveTargettingRules = repositoryRules[repoId].Where(x => x.IsExclude).ToList();         // archive target rules

                    // get the rules targetting archives
                    var archiveReadRules = buildRepositoryRules.Where(x => x.ServerIsArchive).ToList();              // standard archive rules

                    // get the standard rules 
                    var standardReadRules = buildRepositoryRules.Where(x => !x.ServerIsArchive).ToList();

                    AgentRepositoryHelper repositoryHelper = new AgentRepositoryHelper(buildRepository, _stoppable, this, _cancelTokenSource, _log);

                    _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> SyncRepoCache - build repo name={buildRepository.Name}");
                    string strRepoName = "Repository '" + buildRepository.Name + "'";

                    if (buildRepository.IsBranchAware && !string.IsNullOrWhiteSpace(buildRepository.BranchDisplayName))
                    {
                        strRepoName += ". Branch '" + buildRepository.BranchDisplayName + "'";
                    }

                    // Picks the changeset matching both the repository and the revision in its
                    // cache, so the group header names the revision actually being copied.
                    ChangesetDTO currChangeset = _actionContext.Build.Changesets.FirstOrDefault(c => c.RepositoryId == buildRepository.Id && c.CacheRevision == buildRepository.CacheRevision);
                    if (currChangeset != null)
                    {
                        strRepoName += ". Revision '" + currChangeset.RepositoryChangeId + "'";

                        if (!string.IsNullOrEmpty(currChangeset.Comment))
                        {
                            // Long comments are cut to 50 characters so the header stays on one
                            // line.
                            strRepoName += ". Comment '" + currChangeset.Comment.Trim().Truncate(50, "…") + "'";
                        }
                    }

                    _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> {strRepoName}");

                    if (logFiles)
                        workspaceCtx.StartMessageGroup(strRepoName);

                    // extract _only_ the pattern of the build repo rule
                    foreach (WorkspaceRuleDTO b in archiveReadRules)
                    {
                        // temp pattern to become the archive pattern e.g <repo name>/*.zip
                        string tempPattern = "$Source." + buildRepository.Name + "$";

                        // break the pattern up
                        Match match = _serverPatternRegEx.Match(b.ServerPattern);
                        if (!match.Success)
                        {
                            string msg = "Ignoring invalid repository archive rule '" + b.Line + "' as the repository is not specified.";
                            _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> Warning: {msg}");
                            workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, msg);
                            b.IsValid = false;
                            continue;
                        }

                        // keep arround the restore pattern (the build repo pattern)                      
                        string restorePattern = match.Groups[2]?.Value ?? string.Empty;

                        // check we are archiving from the correct build repo
                        if (!b.ServerPattern.StartsWith(tempPattern, StringComparison.OrdinalIgnoreCase))
                        {
                            string msg = "Ignoring invalid repository archive rule '" + b.Line + "' as the repository is not specified.";
                            _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> Warning: {msg}");
                            workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, msg);
                            b.IsValid = false;
                            continue;
                        }

                        // set the target agent location
                        // Any archive _must_ be to the Archive temp workspace folder, regardless of what is specified
                        // the server will use the last part of the rule as the archive name e.g *.zip
                        // this will be done explictly in the download action

                        WorkspaceRuleDTO archiveRule = WorkspaceRuleHelper.ConvertArchiveRuleToWorkspaceRule(b, false);
                        standardReadRules.Add(archiveRule);

                        // store the copy back the previously extracted filter
                        b.DisplayString = b.ToString();
                        // From here the rule's server pattern is only the part after the
                        // repository token, the form ExtractServerArchives matches inside the temp
                        // folder; DisplayString keeps the full text for messages.
                        b.ServerPattern = restorePattern;
                    }

                    // copy all other files
                    SyncRepoCache(buildRepository, repositoryHelper);

                    foreach (WorkspaceRuleDTO rule in standardReadRules)
                    {
                        // Empty for a pattern without a leading "$...$" token, or when nothing
                        // follows the token; for "$Source.Repo1$\src\**" it is "src\**".
                        string restorePattern = string.Empty;
                        Match match = _serverPatternRegEx.Match(rule.ServerPattern);
                        if (match.Success && match.Groups[2]?.Value != null)
                            restorePattern = match.Groups[2].Value;

                        // "$Source$" copies every repository. The repository name is added to the
                        // destination so each one goes into its own folder: agent pattern "src"
                        // and repository "Repo1" give "<workspace>\src\Repo1".
                        bool isRoot = rule.ServerPattern.Equals(@"$Source$", StringComparison.OrdinalIgnoreCase);

                        string destination = PathUtilities.Combine(workspacePath, rule.AgentPattern);

                        // to ensure sources root to the repository folder, amend the destination to included the repository name
                        if (isRoot)
                            destination = PathUtilities.Combine(destination, buildRepository.Name);

                        // A rule whose destination leaves the workspace is logged as an error and
                        // skipped; the remaining rules still run.
                        if (!PathUtilities.PathIsSubPathOf(destination, workspacePath))
                        {
                            // log error, don't let sync it
                            string msg = "Agent pattern '" + rule.AgentPattern + "' in repository rule '" + rule.Line + "' contains a relative path which resolves to a path outside the workspace.";
                            _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> Error: {msg}");
                            workspaceCtx.LogMessage(MessageStatusType.Error, msg);
                            continue;
                        }

                        // Per-file logging needs both the repository logging setting and the
                        // rule's own flag.
                        bool logRepoFiles = logFiles && rule.LogFiles;

                        if (logRepoFiles)
                        {
                            string ruleText = WorkspaceRuleHelper.GetOperator(rule.Operator);
                            workspaceCtx.StartMessageGroup(rule.ServerPattern + " " + ruleText + " " + destination);
                        }

                        // Each folder that could not be deleted is logged with any locking
                        // processes, and the copy still goes ahead.
                        if (WorkspaceRuleHelper.IsCleanTarget(rule.Operator))
                        {
                            if (logRepoFiles)
                                workspaceCtx.LogMessage(MessageStatusType.Information, "Cleaning target directory : " + destination);

                            var deletionErrorInfo = new List<(string folder, Exception exception, List<string> lockedByProcesses)>();
                            DirectoryHelper.DeleteTree(destination, deletionErrorInfo);
                            if (deletionErrorInfo.Any())
                            {
                                foreach (var errorInfo in deletionErrorInfo)
                                {
                                    var exception = errorInfo.exception;
                                    string msg = "Error deleting " + errorInfo.folder + ": " + exception.Message;
                                    if (errorInfo.lockedByProcesses.Count > 0)
                                        msg += "Locked processes: " + errorInfo.lockedByProcesses.ToCommaDelimitedList(IEnumerableExtensions.Quotes.Double, true);
                                    _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> Error: {msg}");
                                    workspaceCtx.LogMessage(MessageStatusType.Error, msg);
                                }
                            }
                        }

                        try
                        {
                            // exclude the pattern from the source copy otherwise we will overwrite the target
                            // specified in the copy rule.
                            // note the comparer will do an ignore base patch comparison so we may have considerably less sources
                            // to sync from so we should go through the it and remove the base paths

                            string excludeAgentPattern = isRoot ? PathUtilities.Combine(rule.AgentPattern, buildRepository.Name) : rule.AgentPattern; 
                            string excludeServerPattern = isRoot ? "$Source." + buildRepository.Name + "$" : rule.ServerPattern;

                            // get the first rule item which will be the rule which triggered this archive when its cleaned up and archive from the workspace is happening
                            var collisionRule = archiveTargettingRules.FirstOrDefault(x => x.AgentPattern == excludeAgentPattern && x.ServerPattern == excludeServerPattern);

                            if (collisionRule == null)
                            {
                                // who cares if the pattern have `$Source.Repo1.xx$/**` which as **, the copy of Repo1 will exclude everythiing copied already so just add
                                // all the server patterns as a exclude pattern
                                var excludeRules = isRoot ? archiveTargettingRules : archiveTargettingRules.Where(x => x.ServerPattern.StartsWith(rule.ServerPattern));

                                IList<string> excludePatterns = GetExcludePatternsForRepositoryRule(destination, workspacePath, excludeRules);

                                if (excludePatterns.Any())
                                {
                                    string msg = "Excluding: " + excludePatterns.ToCommaDelimitedEnglishSentance(makeEachElementUnique: false);
                                    _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> {msg}");
                                    if (logRepoFiles)
                                        workspaceCtx.LogMessage(MessageStatusType.Information, msg);
                                }

                                _log.Debug(nameof(AgentBuildHelper), "SyncSourceFromServer >> CopySourceToWorkspace - destination=" + destination);

                                //exclude the _Continua_CI_empty_changeset_marker file if it exists
                                excludePatterns.Add("._Continua_CI_empty_changeset_marker");
                                excludePatterns.Add("._Continua_CI_file_hash_dictionary");

                                repositoryHelper.CopySourceToWorkspace(restorePattern, excludePatterns, destination, workspaceCtx, logRepoFiles, _actionContext.TransportContext);
                                // Only has an effect for Mercurial repositories, after the sources
                                // are in place in the destination.
                                CopyAnyChangesetDetailsXmlFileToRepositoryFolder(workspaceCtx, logRepoFiles, workspacePath, destination, buildRepository);
                                sourcesCopied = true;
                            }
                            else
                            {
                                if (logRepoFiles)
                                {
                                    string msg = $"Repository '{buildRepository.Name}' excluded from syncing due to exclude rule {collisionRule}.";
                                    _log.Debug(nameof(AgentBuildHelper), $"SyncSourceFromServer >> Warning: {msg}");
                                    workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, msg);
                                }
                            }
                        }
                        finally
                        {
                            if (logRepoFiles)
                                workspaceCtx.EndMessageGroup();
                        }
                    }

                    // extract the archives
                    ExtractServerArchives(archiveReadRules, RuleType.Repository, workspaceCtx);

                    if (logFiles)
                        workspaceCtx.EndMessageGroup();
                }

                // Deleted only after every repository has been processed, because each Mercurial
                // repository reads its changeset file from this folder.
                DeleteAnyChangesetDetailsXmlFiles(workspacePath);
            }
            finally
            {
                if (logFiles)
                {
                    // Also reported when there were no repositories or every rule was skipped,
                    // since only a completed copy sets sourcesCopied.
                    if (!sourcesCopied)
                    {
                        _log.Debug(nameof(AgentBuildHelper), "SyncSourceFromServer >> Warning: No repositories synced.");
                        workspaceCtx.LogMessage(MessageStatusType.DisplayInformation, "No repositories synced.");
                    }

                    workspaceCtx.EndMessageGroup();
                }

                _log.Debug(nameof(AgentBuildHelper), "SyncSourceFromServer >> End");
            }
        }

        /// <summary>
        /// Copies
        /// "&lt;workspace&gt;\__mercurial_ci_changesetdata\repo_&lt;ShortId&gt;\_CI_ChangesetDetails.xml"
        /// into the repository's destination, overwriting any existing file. The repository type is
        /// compared exactly and case-sensitively with "Mercurial". A missing file is skipped
        /// silently; an IOException gets one retry after a 1 ms pause, and any remaining failure is
        /// only a warning.
        /// </summary>
        private void CopyAnyChangesetDetailsXmlFileToRepositoryFolder(AgentWorkspaceSyncContext workspaceCtx, bool logRepoFiles, string workspacePath, string destination,
            BuildRepositoryDTO buildRepository)
        {
            // only do this for Mercurial as it's the only repo type that doesn't have its changeset data file read in the workspace folder
            if (buildRepository.RepositoryType != "Mercurial")
                return;

            // look for a changeset data xml file in the repository workspace folder
            var changesetDataFilePath = PathUtilities.Combine(workspacePath, "__mercurial_ci_changesetdata",
                "repo_" + buildRepository.ShortId, "_CI_ChangesetDetails.xml");
            if (!Alphaleonis.Win32.Filesystem.File.Exists(changesetDataFilePath))
                return;

            // copy it to the destination folder for the repository
            var destinationFilePath = PathUtilities.Combine(destination, "_CI_ChangesetDetails.xml");
            if (logRepoFiles)
                workspaceCtx.LogMessage(MessageStatusType.Information, "Copying changeset details XML file to " + destinationFilePath);
            Alphaleonis.Win32.Filesystem.FileInfo changesetDataFileInfo = new Alphaleonis.Win32.Filesystem.FileInfo(changesetDataFilePath);
            try
            {
                try
                {
                    changesetDataFileInfo.CopyTo(destinationFilePath, true);
                }
                catch (System.IO.IOException)
                {
                    // retry once
                    System.Threading.Thread.Sleep(1);
                    changesetDataFileInfo.CopyTo(destinationFilePath, true);
                }
            }
            catch (Exception ex)
            {
                _log.Warning("Sync Source From Server", "An error occurred while copying a changeset details xml file from " + changesetDataFilePath + " to " + destinationFilePath + ": " + ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Removes the whole Mercurial changeset data folder; failures are written only to the
        /// debug log and do not affect the sync.
        /// </summary>
        private void DeleteAnyChangesetDetailsXmlFiles(string workspacePath)
        {
            // get the folder
            var changesetDataFolder = PathUtilities.Combine(workspacePath, "__mercurial_ci_changesetdata");

            try
            {
                DirectoryHelper.DeleteTree(changesetDataFolder, true, retryDelayInMilliSeconds: 2000);
            }
            catch(Exception ex)
            {
                _log.Debug(nameof(AgentBuildHelper), "SyncSourceFromServer >> DeleteAnyChangesetDetailsXmlFiles: an error occurred while deleting changeset details xml file from the folder " + changesetDataFolder + ": " + ex.ToDetailedString());
            }
        }

        /// <summary>
        /// A false result from SyncCache is only logged; the copy that follows still runs.
        /// </summary>
        private void SyncRepoCache(BuildRepositoryDTO buildRepositoryDTO, AgentRepositoryHelper repositoryHelper)
        {
            _log.Debug(nameof(AgentBuildHelper), $"SyncRepoCache >> Start");

            // sync local _cache with latest repo pull
            _log.Debug(nameof(AgentBuildHelper), $"SyncRepoCache >> SyncCache");
            if (!repositoryHelper.SyncCache(buildRepositoryDTO.CacheRevision))
                _log.Debug(nameof(AgentBuildHelper), $"SyncRepoCache >> Cache not synched");

            _log.Debug(nameof(AgentBuildHelper), $"SyncRepoCache >> End");
        }

        /// <summary>
        /// Builds the paths, relative to a repository's root, that a copy into destination must
        /// skip. The destination is made workspace-relative when it starts with workspacePath, then
        /// an exclude rule applies only if its agent pattern, with a leading delimiter, is a prefix
        /// of that path. Each applicable rule contributes the part of its server pattern after the
        /// "$...$" token with slashes trimmed: "$Source.Repo1$\docs\" gives "docs". A rule with
        /// nothing after the token adds nothing.
        /// </summary>
        public static IList<string> GetExcludePatternsForRepositoryRule(string destination, string workspacePath, IEnumerable<WorkspaceRuleDTO> excludeRules)
        {
            var excludePatterns = new List<string>();

            // optimanly we'd include the root of the repo as a exclude and make a massive mistake
            // do a weak check is destination is a sub path of the repo name, if not exclude it

            // normlise destination
            destination = destination.RemoveTrailingPathDelimiter();
            if (!string.IsNullOrEmpty(workspacePath) && destination.StartsWith(workspacePath))
                destination = destination.Substring(workspacePath.Length);
            destination = destination.RemoveLeadingPathDelimiter().AddBothPathDelimiters("\\");

            foreach (WorkspaceRuleDTO excludeRule in excludeRules.Where(x => destination.StartsWith(x.AgentPattern.RemoveLeadingPathDelimiter().AddLeadingPathDelimiter("\\"))))
            {
                // break up to get the path after the pattern repo
                Match match = _excludeServerPatternRegex.Match(excludeRule.ServerPattern);
                if (match.Success)
                {
                    string pattern = match.Groups[2].Value;
                    if (!string.IsNullOrEmpty(pattern))
                    {
                        // make sure we don't try to copy and exclude patterns as the same time
                        // trim of patht delimiters
                        pattern = pattern.Trim('\\', '/');
                        excludePatterns.Add(pattern);
                    }
                }
            }

            return excludePatterns;
        }

        /// <summary>
        /// Builds its own expansion engine on each call and maps each server-to-agent rule to one
        /// or more repository ids. Rules starting with a "$Source" token are resolved by
        /// descriptor; otherwise the expanded pattern's first segment is taken as a repository
        /// name. Both paths rewrite rule.ServerPattern into the "$Source..." form, and rules
        /// matching no repository are left out.
        /// </summary>
        private Dictionary<Guid, List<WorkspaceRuleDTO>> GetRepositoryRules(IEnumerable<WorkspaceRuleDTO> rules)
        {
            // we need to expand this thing and group the queries by repository

            var pathReplacementDescriptor = AgentRootDescriptorFactory.ForBuild(_actionContext.Stage, _actionContext.Build, _actionContext.Configuration, _actionContext.Project, _actionContext.BuildRepositories, _actionContext.ServerTimeOffset, this.WorkspacePath, _actionContext.HostUrl, _actionContext.HostName);
            var expansionEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(BuildVariableNamespace, true), pathReplacementDescriptor, null, false, true, null);

            Dictionary<Guid, List<WorkspaceRuleDTO>> dictionary = new Dictionary<Guid, List<WorkspaceRuleDTO>>();

            // get every Source from the source rule set
            foreach (WorkspaceRuleDTO r in rules.Where(x => WorkspaceRuleHelper.IsServerToAgent(x.Operator)))
            {
                List<BuildRepositoryDTO> buildRepositories = GetBuildRepositoriesFromRule(expansionEngine, r);

                if (buildRepositories.Count == 0)
                {
                    List<BuildRepositoryDTO> matchingReposFromExpandedRule = GetMatchingBuildRepositoriesFromExpandedRule(expansionEngine, r);
                    buildRepositories.AddRange(matchingReposFromExpandedRule);
                }

                foreach (BuildRepositoryDTO buildRepository in buildRepositories)
                {                    
                    if (!dictionary.ContainsKey(buildRepository.Id))
                    {
                        dictionary.Add(buildRepository.Id, new List<WorkspaceRuleDTO>());
                    }

                    dictionary[buildRepository.Id].Add(r);
                }
            }

            return dictionary;
        }

        /// <summary>
        /// Fallback for rules without a "$Source" prefix. The expanded pattern is split at the
        /// first slash or backslash: "Repo1\src\**" gives repository "Repo1" and remainder
        /// "src\**", and the rule becomes "$Source.Repo1$\src\**". Names are trimmed and compared
        /// ignoring case. An empty result, a leading separator or an unknown name yields no
        /// repository and leaves the rule unchanged.
        /// </summary>
        private List<BuildRepositoryDTO> GetMatchingBuildRepositoriesFromExpandedRule(QueryExpansionEngine expansionEngine, WorkspaceRuleDTO rule)
        {

            List<BuildRepositoryDTO> buildRepositories = new List<BuildRepositoryDTO>();

            string serverPattern;
            try
            {
                serverPattern = ExpandQuery(expansionEngine, rule.ServerPattern);             
            }
            catch (Exception ex)
            {
                // Any failure while expanding is reported as an ExpressionException naming the
                // unexpanded pattern, which InitialiseWorkspaceOnAgent logs as an expression
                // error.
                throw new ExpressionException("An error occurred while expanding repository rule pattern '" + rule.ServerPattern + "'. Details: " + ex.Message);
            }

            if (string.IsNullOrEmpty(serverPattern))
                return buildRepositories;

            int separatorIdx = serverPattern.IndexOfAny(new char[] { '/', '\\' });
            string repoName;
            string endOfPattern = string.Empty;

            if (separatorIdx < 0)
            {
                repoName = serverPattern;
            }
            else
            {
                repoName = serverPattern.Substring(0, separatorIdx);
                endOfPattern = serverPattern.Substring(separatorIdx + 1);
            }

            if (string.IsNullOrEmpty(repoName))
                return buildRepositories;

            repoName = repoName.Trim();

            BuildRepositoryDTO buildRepository = _actionContext.BuildRepositories.FirstOrDefault(br => br.Name.Equals(repoName, StringComparison.OrdinalIgnoreCase));

            if (buildRepository == null)
                return buildRepositories;

            buildRepositories.Add(buildRepository);

            rule.ServerPattern = $"$Source.{repoName}$";

            if (!string.IsNullOrEmpty(endOfPattern))
                rule.ServerPattern += @"\" + endOfPattern;

            return buildRepositories;
        }

        /// <summary>
        /// Resolves the leading "$Source" token through the engine's descriptors. A
        /// SourcesDescriptor selects every build repository; a RepositoryDescriptor selects the one
        /// with its id. The loop stops at the first descriptor of either kind, even when the id has
        /// no match. If a repository was found, only the rest after the token is expanded and
        /// appended back, so the token itself stays unexpanded for the later per-repository checks.
        /// </summary>
        private List<BuildRepositoryDTO> GetBuildRepositoriesFromRule(QueryExpansionEngine expansionEngine, WorkspaceRuleDTO rule)
        {
            List<BuildRepositoryDTO> buildRepositories = new List<BuildRepositoryDTO>();

            Match match = _buildRepoRegex.Match(rule.ServerPattern);
            if (!match.Success || match.Groups.Count < 3)
            {
                return buildRepositories;
            }

            string repoSpecificationExpr = match.Groups[1].Value;
            string restOfExpr = match.Groups[2].Value;

            string error;
            IList<IDescriptor> descriptors = expansionEngine.GetDescriptorsIn(repoSpecificationExpr, out error);
            // A parse error in the token is thrown as an ExpressionException rather than treated
            // as "no repository".
            if (!string.IsNullOrEmpty(error))
                throw new ExpressionException("An error occurred while parsing start of repository rule pattern '" + repoSpecificationExpr + "'. Details: " + error);

            if (descriptors == null || !descriptors.Any())
                return buildRepositories;

            // find build repositories to checkout
            foreach (IDescriptor descriptor in descriptors)
            {
                if (descriptor is SourcesDescriptor)
                {
                    buildRepositories.AddRange(_actionContext.BuildRepositories);
                    break;
                }

                RepositoryDescriptor repoDesc = descriptor as RepositoryDescriptor;

                if (repoDesc != null)
                {
                    BuildRepositoryDTO buildRepository = _actionContext.BuildRepositories.FirstOrDefault(br => br.Id == repoDesc.RepositoryId);
                    if (buildRepository == null)
                        break;

                    buildRepositories.Add(buildRepository);
                    break;
                }
            }

            if (buildRepositories.Count < 1)
                return buildRepositories;

            // expand the potential repo path
            try
            {
                string resolvedPath = ExpandQuery(expansionEngine, restOfExpr);
                rule.ServerPattern = repoSpecificationExpr + resolvedPath;
            }
            catch (Exception ex)
            {
                throw new ExpressionException("An error occurred while expanding end of repository rule pattern '" + restOfExpr + "'. Details: " + ex.Message);
            }

            return buildRepositories;
        }

        /// <summary>
        /// Lazy: patterns are cut only as the result is enumerated. Everything after the last '$'
        /// is kept, so a pattern without '$' comes back whole.
        /// </summary>
        public static IEnumerable<string> ConvertToHgInclude(IEnumerable<WorkspaceRule> rules)
        {
            foreach (WorkspaceRule rule in rules)
            {
                // turn $Source.Repo$\**\*.cs, into **\*.cs
                yield return (rule.ServerPattern.Substring(rule.ServerPattern.LastIndexOf('$') + 1));
            }
        }

        #endregion

        /// <summary>
        /// Static so callers without a helper instance can work out the same folder: the base
        /// workspace path joined with the build's short id.
        /// </summary>
        public static string GetWorkspacePath(BuildDTO build)
        {
            return Alphaleonis.Win32.Filesystem.Path.Combine(Constants.WorkspaceBasePath, build.ShortId);
        }

        /// <summary>
        /// Writes the current environment namespace into the workspace and then reads back the full
        /// namespace stored there. Because a null result is not cached, every read of
        /// BuildVariableNamespace repeats the write and read while nothing is found.
        /// </summary>
        private VariableNamespace CreateVariableNamespaces()
        {
            // put the PATH environment into a variable namespaces for current workspace
            // write to variablestore.dat in workspace folder
            VariableUtilities.SerialiseEnvironmentNamespace(WorkspacePath);
            VariableNamespace root = VariableUtilities.DeserialiseCurrentVariableNamespace(WorkspacePath, _log);

            if (root == null)
            {
                _log.Debug("Agent Build Helper", "Variable namespace not found in workspace: " + WorkspacePath);
                return root;
            }

            // link into the local PATH namespace and attach to its local parent ie. the OS namespace
            VariableNamespace pathNamespace = VariableUtilities.CreateEnvironmentNamespace();
            // Only the first namespace marked as root is re-parented; when none is marked, the
            // namespace is returned without the environment link.
            VariableNamespace localRoot = root.GetAllVariableNamespaces().FirstOrDefault(x => x.IsRoot);
            if (localRoot != null)
                localRoot.Parent = pathNamespace;

            return root;
        }

        /// <summary>
        /// Builds a new descriptor tree on each call: the build root with "Agent" and "Source"
        /// members registered on it. Throws NotSupportedException until LoadProperties has set the
        /// agent properties.
        /// </summary>
        public Descriptor CreateDescriptors()
        {
            if (_agentProperties == null)
                throw new NotSupportedException("Agent properties must be loaded before creating descriptors");

            // create the descriptor model containing a number of root descriptors

            // The build root descriptor designates the variables available from the workspace and other build namespaces 
            var buildDescriptor = AgentRootDescriptorFactory.ForBuild(_actionContext.Stage, _actionContext.Build, _actionContext.Configuration, _actionContext.Project, _actionContext.BuildRepositories, _actionContext.ServerTimeOffset, this.WorkspacePath, _actionContext.HostUrl, _actionContext.HostName);

            // The agent root descriptor designates the information available from the assigned agent.
            IDescriptor agentDescriptor = AgentRootDescriptorFactory.ForAgent_Runtime(Environment.MachineName, AppConfig.Current.Endpoints.Port, _agentProperties, _agentDescriptorCache);
            
            // link agent descriptor into build root descriptor
            buildDescriptor.RegisterMember("Agent", agentDescriptor);

            // create the source descriptor which links in the source root paths of the repositories involved in this build
            // create a descriptor that will calculate the agent path of a build repo relative to the agent workspace
            SourcesDescriptor sourceDesc = new SourcesDescriptor(_actionContext.BuildRepositories, _actionContext.Build.Changesets);
            // Evaluated only when a repository's workspace path is asked for; each call creates a
            // new AgentRepositoryHelper and resolves the path from the workspace repository rules.
            sourceDesc.GetWorkspacePathFunc = r =>
            {
                AgentRepositoryHelper repoHelper = new AgentRepositoryHelper(r, _stoppable, this, _cancelTokenSource, _log);

                return repoHelper.GetRepoWorkspacePath(_actionContext.WorkspaceRepositoryRules);
            };

            // link it into the build root descriptor
            buildDescriptor.RegisterMember("Source", sourceDesc);

            return buildDescriptor;
        }

        /// <summary>
        /// True once the shared cancellation token source has been cancelled;
        /// InitialiseWorkspaceOnAgent checks it between sync steps.
        /// </summary>
        public bool IsStopRequested => _cancelTokenSource.IsCancellationRequested;
    }
}
