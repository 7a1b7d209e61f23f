/*
 * Prepares a build started by a build-completed trigger by copying matching files from the
 * triggering build's workspace and transferring its shared resource locks, recording that work in
 * the new build's log as one synthetic stage, action and execution.
 * CopyArtifactsAndSharedResourcesFromTriggeringBuild drives this and delegates the file work to
 * CopyArtefacts, keeping a cancellation token source in the shared _initBuilds map under _initLock
 * while it runs. ExpandVariablesForBuildStart and GetExpandedVariablePrompts both expand
 * configuration variables against a build-start root descriptor and share ExpandOptionList for
 * prompt option lists. SaveAndRefreshBuildCache saves the current session and then refreshes the
 * cached build on a background task with its own system session.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using Continua.Common.Expressions;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.DTO;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Modules.Builds.Querying;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Querying;
using Continua.Shared;
using Continua.Shared.Application;
using Continua.Shared.Collections;
using Continua.Shared.Data;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.SharedResources;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Stepping.Variables.Descriptors;
using Continua.Variables.Common.DataTransferObjects;

namespace Continua.Modules.Builds {
    internal partial class BuildManager : IBuildManager {
        /// <summary>
        /// Returns false when the copy fails, throws or is cancelled, or when locks cannot be
        /// transferred and the trigger requires them; it returns true when there is nothing to do
        /// or the work completes. Whatever happens after the log writer is created, the finally
        /// block closes the log stage and clears the registered token source.
        /// </summary>
        public bool CopyArtifactsAndSharedResourcesFromTriggeringBuild(Build build, Build triggeringBuild, Trigger trigger, int sharedResourceLockShelfId) {
            Stopwatch stopwatch = Stopwatch.StartNew();
            BuildCompletedTriggerPlugIn triggerPlugIn = trigger.PlugIn as BuildCompletedTriggerPlugIn;
            var copyArtifacts = false;
            var transferSharedResourceLocks = false;
            if (triggerPlugIn != null) {
                // Artifacts are copied only if the trigger asks for it and, when only registered
                // artifacts may be copied, the triggering build has at least one registered
                // artifact. With that option on and zero artifacts, copyArtifacts stays false.
                copyArtifacts = triggerPlugIn.CopyArtifactsFromTriggeringBuild && (!triggerPlugIn.OnlyCopyFilesRegisteredAsArtifacts || triggeringBuild.Artifacts.Count > 0);
                transferSharedResourceLocks = triggerPlugIn.TransferSharedResourceLocksFromTriggeringBuild;
            }

            // A trigger whose plug-in is not a BuildCompletedTriggerPlugIn leaves both flags false
            // and returns here, so triggerPlugIn is non-null from the next line on.
            if (!copyArtifacts && !transferSharedResourceLocks) {
                return true;
            }

            int buildId = build.Id;
            var logCopiedFiles = triggerPlugIn.LogCopiedFiles;

            _log.Debug("Build Completed Trigger", "Pre-initialising build workspace for build {0}", buildId);
            UpdateStatus(build, build.State, "Pre-initialising build workspace on server.");

            // The workspace is pre-initialised before LocalLocation is read, because that folder
            // holds the build log file and is the copy destination.
            build.Workspace.Preinitialise();
            var localWorkspace = build.Workspace.LocalLocation;

            _log.Debug("Build Completed Trigger", "Creating build log file for build {0}", buildId);
            UpdateStatus(build, build.State, "Creating build log file.");

            var buildLogWriter = new BuildLogWriter(localWorkspace, _logSessionManager, _log);
            var execution = new Execution(Guid.NewGuid());
            execution.Begin(1);

            Configuration ourConfiguration = build.Configuration;
            Project ourProject = ourConfiguration.Project;
            ConfigurationVersion ourConfigurationVersion = build.ConfigurationVersion;
            // A stage definition named "_._Triggers_._" is built so that trigger work appears as
            // its own stage in the build log; the stage and its definition get new ids.
            StageDefinition stageDefinition = new StageDefinition(ourProject, ourConfigurationVersion, "_._Triggers_._", 0, null, false);
            Stage stage = new Stage(build, stageDefinition);
            stage.Id = Guid.NewGuid();
            stage.StageDefinition.Id = Guid.NewGuid();
            stage.Started = DateTime.UtcNow;
            stage.State = BuildState.StageInitialising;
            // Stage, action and execution are opened in this order here and closed in reverse
            // order in the finally block, so each begin call has a matching complete call on every
            // exit path.
            buildLogWriter.OnStageBegin(stage);

            var action = new LogAction(new SurrogateAction("Triggers", $"Build Completed Trigger: {trigger.Name}"));
            buildLogWriter.OnActionBegin(action);
            buildLogWriter.OnExecutionBegin(action, execution);
            // actionResult starts as Unknown; later steps only move it towards Success, Warning or
            // Failure, and Unknown left at the end becomes Success.
            SteppingActionResult actionResult = SteppingActionResult.Unknown;

            CancellationTokenSource tokenSource = null;
            bool isCancelled = false;
            bool initialisedLockManager = false;

            string failureMessage = string.Empty;
            try {
                tokenSource = new CancellationTokenSource();
                // The token source is stored under the build id while copying and transferring
                // run; the finally block removes that entry under the same lock.
                lock (_initLock) {
                    _initBuilds[buildId] = tokenSource;
                }

                if (copyArtifacts) {
                    try {
                        string message = $"Copying artifacts from build '{triggeringBuild.BuildNumber}' for configuration '{ourProject.Name} : {build.Configuration.Name}'.";
                        UpdateStatus(build, build.State, message);
                        buildLogWriter.OnMessage(new Message(MessageStatusType.Information, message));
                        var (result, artifactsCopied, cancelled) = CopyArtefacts(build, triggeringBuild, triggerPlugIn, logCopiedFiles, localWorkspace, buildLogWriter, tokenSource);
                        actionResult = result;
                        isCancelled = cancelled;
                        // Returning here still runs the finally block. A cancelled copy yields
                        // Cancelled rather than Failure, so the stage ends as StageStopped and the
                        // build status is not set to BuildError.
                        if (isCancelled || actionResult == SteppingActionResult.Failure) {
                            return false;
                        }

                        message = $"Time taken to copy {artifactsCopied} artifacts was {stopwatch.ElapsedMilliseconds}ms";
                        _log.Debug("Build Completed Trigger", message);
                    }
                    catch (Exception e) {
                        // Any exception from the copy is logged, counted as a failure and ends the
                        // method with false.
                        buildLogWriter.OnMessage(new Message(MessageStatusType.Error, "An error occurred while to copying artifact files: " + e.Message));
                        actionResult = SteppingActionResult.Failure;
                        failureMessage = "An error occurred: " + e.Message;
                        return false;
                    }
                }

                // From this point on, a failure is reported in the finally block as a lock
                // transfer failure rather than a copy failure, even when no locks are to be
                // transferred.
                initialisedLockManager = true;
                if (transferSharedResourceLocks) {
                    try {
                        string message = $"Transferring shared resource locks from build '{triggeringBuild.BuildNumber}' of configuration '{ourProject.Name}:{build.Configuration.Name}'.";
                        UpdateStatus(build, build.State, message);
                        buildLogWriter.OnMessage(new Message(MessageStatusType.Information, message));
                        var failIfLocksNotAvailable = triggerPlugIn.FailIfNoLocksAvailable;
                        // Collects the locks of every enabled shared resource lock condition on
                        // the triggering build's configuration, flattened into one list.
                        var configurationLocks = triggeringBuild.Configuration.Conditions.Where(c => c.Type == ConfigurationQueueConditionType.SharedResourceLock && c.Enabled).SelectMany(c => c.SharedResourceLocks).ToList();
                        // The lambda lets the controller resolve each shared resource item by its
                        // guid through _sharedResourceManager.
                        var transferLockResult = _sharedResourceLockController.TransferBuildLocks(triggeringBuild.Id, sharedResourceLockShelfId, build.Id, configurationLocks, build.Version,
                            ourConfiguration.Name, failIfLocksNotAvailable, guid => _sharedResourceManager.GetSharedResourceItem(guid));
                        if (transferLockResult.CanTransferLocks) {
                            if (transferLockResult.LocksTransferred > 0) {
                                message = $"Successfully transferred {transferLockResult.LocksTransferred} shared resource locks to new build";
                            }
                            else {
                                message = "No shared resource locks were transferred to new build";
                            }
                        }
                        else {
                            message = "Failed to transfer shared resource locks to new build";
                        }

                        var log = message + " '" + build.Version + "' of configuration '" + ourConfiguration.Name + "' for build completed trigger '" + trigger.Name + "'";
                        // A non-empty result message is appended to both the debug log text and
                        // the build log message, and is kept as failureMessage, which the finally
                        // block uses only if the action failed.
                        if (!string.IsNullOrEmpty(transferLockResult.Message)) {
                            log += ": " + transferLockResult.Message;
                            message += ": " + transferLockResult.Message;
                            failureMessage = transferLockResult.Message;
                        }

                        _log.Debug("Trigger Controller", log);
                        if (!transferLockResult.CanTransferLocks) {
                            // When the trigger requires the locks, failure to transfer them sets
                            // BuildError status and fails the action; otherwise it is logged as a
                            // warning.
                            if (failIfLocksNotAvailable) {
                                // Failed to acquire configuration locks
                                buildLogWriter.OnMessage(new Message(MessageStatusType.Error, message));
                                UpdateStatus(build, BuildState.BuildError, message);
                                actionResult = SteppingActionResult.Failure;
                                return false;
                            }

                            buildLogWriter.OnMessage(new Message(MessageStatusType.Warning, message));
                            // A warning never overwrites an earlier failure.
                            if (actionResult != SteppingActionResult.Failure) {
                                actionResult = SteppingActionResult.Warning;
                            }
                        }
                        else {
                            buildLogWriter.OnMessage(new Message(MessageStatusType.Information, message));
                            // Success is set only from Unknown, so a Warning left by the copy
                            // step, such as from an unexpandable file pattern, is kept.
                            if (actionResult == SteppingActionResult.Unknown) {
                                actionResult = SteppingActionResult.Success;
                            }
                        }

                        message = $"Transferred {transferLockResult.LocksTransferred} shared resource locks from build '{triggeringBuild.BuildNumber}' of configuration '{ourProject.Name}:{build.Configuration.Name}'.";
                        UpdateStatus(build, build.State, message);
                        message = $"Time taken to transfer {transferLockResult.LocksTransferred} shared resource locks was {stopwatch.ElapsedMilliseconds}ms";
                        _log.Debug("Build Completed Trigger", message);
                    }
                    catch (Exception exception) {
                        // An exception during transfer marks the action failed; the finally block
                        // then sets BuildError status with this message as the reason.
                        failureMessage = "An error occurred: " + exception.Message;
                        buildLogWriter.OnMessage(new Message(MessageStatusType.Error, "An error occurred while transferring shared resource locks: " + exception.Message));
                        actionResult = SteppingActionResult.Failure;
                    }
                }

                // CopyArtefacts returns Unknown when every file copies without warnings, so a
                // clean run reaches this point as Unknown and is recorded as Success.
                if (actionResult == SteppingActionResult.Unknown) {
                    actionResult = SteppingActionResult.Success;
                }
            }
            finally {
                lock (_initLock) {
                    // TryGetValue overwrites tokenSource with the stored entry; if the entry is
                    // absent, the out parameter sets tokenSource to null and nothing is disposed
                    // on the next line.
                    if (_initBuilds.TryGetValue(buildId, out tokenSource)) {
                        _initBuilds.Remove(buildId);
                    }
                }

                tokenSource?.Dispose();

                execution.End(actionResult);
                buildLogWriter.OnExecutionComplete(action, execution);
                buildLogWriter.OnActionComplete(action);
                if (stage != null) {
                    // Failure maps to StageFailed, Warning to Unstable, a cancelled run to
                    // StageStopped, and anything else to Initialized. For example, a cancelled
                    // copy has actionResult Cancelled and isCancelled true, which gives
                    // StageStopped.
                    BuildState buildState = actionResult == SteppingActionResult.Failure ? BuildState.StageFailed : actionResult == SteppingActionResult.Warning ? BuildState.Unstable : isCancelled ? BuildState.StageStopped : BuildState.Initialized;
                    buildLogWriter.OnStageComplete(buildState);
                }

                if (actionResult == SteppingActionResult.Failure) {
                    // initialisedLockManager shows whether the failure happened after the copy
                    // phase, which decides which of the two reasons is reported.
                    var message = initialisedLockManager ? "Failed to transfer shared resource locks from triggering build." : "Failed to copy artifacts from triggering build.";
                    if (!string.IsNullOrEmpty(failureMessage)) {
                        message += " Reason: " + failureMessage;
                    }

                    UpdateStatus(build, BuildState.BuildError, message);
                }
            }


            return true;
        }

        /// <summary>
        /// Returns the action result, the number of files copied and whether cancellation was seen.
        /// The result stays Unknown when all matched files are handled without warnings or errors,
        /// and the caller upgrades that to Success.
        /// </summary>
        private (SteppingActionResult result, int copiedArtefacts, bool cancelled) CopyArtefacts(Build build, Build triggeringBuild, BuildCompletedTriggerPlugIn buildCompletedTriggerPlugIn,
            bool logCopiedFiles, string destinationWorkspaceFolder, BuildLogWriter buildLogWriter, CancellationTokenSource tokenSource) {
            SteppingActionResult result = SteppingActionResult.Unknown;
            int copiedArtefacts = 0;
            bool cancelled = false;
            // The destination folder is expanded against the triggering build's variables, while
            // file patterns below are expanded against the new build's variables.
            string destination = buildCompletedTriggerPlugIn.DestinationFolder;
            var destinationFolder = string.Empty;
            if (!string.IsNullOrWhiteSpace(destination)) {
                var rootDescriptor = RootDescriptorFactory.ForBuild(triggeringBuild, _serverInfo.HostUrl, _serverInfo.HostName);
                var engine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(triggeringBuild.Variables, true), rootDescriptor);
                if (!engine.TryExpand(destination, out var expanded, out var message) || expanded == null) {
                    buildLogWriter.OnMessage(new Message(MessageStatusType.Error,
                        "An error occurred while expanding artifact destination folder '" + destination + "': " + message + ". Failing build!"));
                    result = SteppingActionResult.Failure;
                    return (result, copiedArtefacts, cancelled);
                }

                // After expansion the path is anchored to the new build's workspace and must stay
                // inside it; a failed expansion or a path outside the workspace fails the copy
                // before any file is touched.
                destinationFolder = expanded.ToString().AnchorPathToWorkspace(destinationWorkspaceFolder);
                if (!destinationFolder.PathIsSubPathOf(destinationWorkspaceFolder)) {
                    // The expanded path is shown in the error only when it differs from the
                    // configured text.
                    var anchored = destination == destinationFolder ? string.Empty : $" expanded to '{destinationFolder}'";
                    buildLogWriter.OnMessage(new Message(MessageStatusType.Error,
                        $"The artifact destination folder '{destination}'{anchored} is invalid as it must be located within the workspace folder {destinationWorkspaceFolder}. Use a relative path or start with $Workspace$."));
                    result = SteppingActionResult.Failure;
                    return (result, copiedArtefacts, cancelled);
                }
            }
            else {
                // An empty or whitespace destination copies straight into the workspace root.
                destinationFolder = destinationWorkspaceFolder;
            }

            List<string> filePatterns = new List<string>();
            if (buildCompletedTriggerPlugIn.FilePatterns.Length > 0) {
                var rootDescriptor = RootDescriptorFactory.ForBuild(build, _serverInfo.HostUrl, _serverInfo.HostName);
                var engine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(build.Variables, true), rootDescriptor);
                foreach (var filePattern in buildCompletedTriggerPlugIn.FilePatterns) {
                    // A pattern that cannot be expanded is skipped with a warning rather than
                    // failing the copy, and the other patterns are still used.
                    if (!engine.TryExpand(filePattern, out var expanded, out var message) || expanded == null) {
                        buildLogWriter.OnMessage(new Message(MessageStatusType.Warning,
                            "An error occurred while expanding artifact file pattern '" + filePattern + "': " + message + ". Ignoring pattern!"));
                        result = SteppingActionResult.Warning;
                        continue;
                    }

                    filePatterns.Add(expanded.ToString());
                }
            }

            var copyFrom = triggeringBuild.Workspace.LocalLocation;
            var preservePaths = buildCompletedTriggerPlugIn.PreserveDirectoryStructure;
            var onlyCopyFilesRegisteredAsArtifacts = buildCompletedTriggerPlugIn.OnlyCopyFilesRegisteredAsArtifacts;
            List<string> filesToCopy = null;
            using (var matcher = new FileMatcher()) {
                // Patterns are matched against the triggering build's workspace, the source folder
                // for all copies and for relative path calculation.
                filesToCopy = matcher.GetMatches(filePatterns, null, copyFrom).ToList();
            }

            // No matching files counts as success with zero copies.
            if (filesToCopy == null || filesToCopy.Count < 1) {
                result = SteppingActionResult.Success;
                return (result, copiedArtefacts, cancelled);
            }

            // Cancellation is checked once before the loop and again after each copy attempt, so a
            // cancelled run stops between files, never partway through a file.
            if (tokenSource.IsCancellationRequested) {
                result = SteppingActionResult.Cancelled;
                cancelled = true;
                return (result, copiedArtefacts, cancelled);
            }

            foreach (var file in filesToCopy) {
                var fileInfo = new FileInfo(file);
                var fileName = fileInfo.Name;
                var directory = fileInfo.Directory.FullName;
                directory = directory.AddTrailingPathDelimiter();
                // The file's folder is made relative to the source workspace and normalised to
                // have a leading delimiter and no trailing one, which is the form compared with
                // the registered artifacts' RelativePath.
                var relativePath = PathUtilities.GetRelativePath(copyFrom, directory, true);
                relativePath = relativePath.AddLeadingPathDelimiter().RemoveTrailingPathDelimiter();
                // When only registered artifacts are copied, a file qualifies only if some
                // artifact matches both its file name and its relative folder, ignoring case;
                // otherwise every matched file qualifies.
                bool isArtefact = !onlyCopyFilesRegisteredAsArtifacts || triggeringBuild.Artifacts.Any(a => a.FileName != null && a.RelativePath != null
                    && a.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase) && a.RelativePath.Equals(relativePath, StringComparison.OrdinalIgnoreCase));

                if (!isArtefact) {
                    continue;
                }

                // An exception for one file is logged and marks the result as Failure, but the
                // loop goes on with the remaining files.
                try {
                    // A locked file is retried with growing waits. A false return skips the file
                    // without counting it or marking an error.
                    if (PathUtilities.TryCopyFileAndPreservePath(file, copyFrom, destinationFolder, preservePaths, out string destinationPath, true)) {
                        copiedArtefacts++;
                        _log.Debug("Build Completed Trigger", $"Copied artifact '{file}' to '{destinationPath}'.");
                        if (logCopiedFiles) {
                            buildLogWriter.OnMessage(new Message(MessageStatusType.Information, $"Copied artifact '{file}' to '{destinationPath}'."));
                        }
                    }

                    // This check runs only after a qualifying file has been attempted; files
                    // skipped as non-artifacts do not trigger it.
                    if (tokenSource.IsCancellationRequested) {
                        result = SteppingActionResult.Cancelled;
                        cancelled = true;
                        return (result, copiedArtefacts, cancelled);
                    }
                }
                catch (Exception exception) {
                    buildLogWriter.OnMessage(new Message(MessageStatusType.Error, $"Failed to copy artifact file '{file}'. {exception.Message}"));
                    result = SteppingActionResult.Failure;
                }
            }

            return (result, copiedArtefacts, cancelled);
        }

        /// <summary>
        /// Builds a DTO for each variable visible to the configuration, excluding the root
        /// namespace, merges in any prompt settings, and expands the variable's value and prompt
        /// option lists. A variable from the configuration's own namespace is always returned; a
        /// variable from another namespace is returned only when expansion changed its value or its
        /// option lists.
        /// </summary>
        public IList<ConfigurationVariableDTO> ExpandVariablesForBuildStart(Configuration configuration, bool ignorePromptOptions = false) {
            IList<Variable> variables = configuration.VariableNamespace.GetAllVariables(excludeRootNamespace: true);
            var result = new List<ConfigurationVariableDTO>();
            var rootDescriptor = RootDescriptorFactory.ForBuildStartVariables(_buildUIDataCache.GetConfig(configuration.Id), configuration.Project,
                configuration.Description, _serverInfo.HostUrl, _serverInfo.HostName);

            var engine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(configuration.VariableNamespace, true), rootDescriptor);

            foreach (var variable in variables) {
                var dto = new ConfigurationVariableDTO();
                Mapping<Variable, VariableDTO>.Map(variable, dto);
                // Only the first prompt whose variable id matches is used; a variable with no
                // prompt keeps the defaults from the mapping.
                var prompt = configuration.VariablePrompts.FirstOrDefault(x => x.Variable.Id == variable.Id);
                if (prompt != null) {
                    dto.PromptType = prompt.PromptType;
                    dto.OptionListLabels = prompt.OptionListLabels;
                    dto.OptionListValues = prompt.OptionListValues;
                    dto.DisplayOrder = prompt.DisplayOrder;
                    dto.Required = prompt.Required;
                    dto.ReadOnlyOnPromotion = prompt.ReadOnlyOnPromotion;
                    dto.ReadOnly = prompt.ReadOnly;
                    dto.ExpandExpressionsInOptions = prompt.ExpandExpressionsInOptions;

                    foreach (var validationExpression in prompt.ValidationExpressions) {
                        dto.ValidationExpressions.Add(new VariablePromptValidationExpressionDTO(validationExpression.Id, validationExpression.Message,
                            validationExpression.Expression, validationExpression.Operator));
                    }
                }

                // Variables of Unknown element type are not expanded and are returned only if they
                // belong to the configuration's own namespace.
                if (dto.ElementType == ElementType.Unknown || engine == null) {
                    if (variable.Namespace.Name == configuration.VariableNamespace.Name) {
                        result.Add(dto);
                    }
                }
                else {
                    bool update = false;
                    if (dto.ShouldExpandValue()) {
                        // If expansion fails, a warning is logged and the original value is kept,
                        // so the variable is still returned when it belongs to the configuration's
                        // own namespace.
                        if (engine.TryExpand(dto.Value, out var expanded, out var message)) {
                            // Expand and add
                            var newValue = expanded.ToString();
                            // update is set only when expansion produced a different string; an
                            // expansion that returns the same text does not count as a change.
                            if (newValue != dto.Value) {
                                dto.Value = newValue;
                                update = true;
                            }
                        }
                        else {
                            _log.Warning("Build", "The value of variable '" + dto.Name + "' with namespace '" + variable.Namespace.Name + "' could not be expanded for configuration '" +
                                                  configuration.Project.Name + ":" + configuration.Name + "': " + message + " ");
                        }
                    }

                    var configChain = configuration.Project.Name + ":" + configuration.Name;
                    // With ignorePromptOptions set, option lists are left unexpanded, so only a
                    // changed value can pull in a variable from another namespace.
                    if (!ignorePromptOptions && dto.ShouldExpandOptionList()) {
                        if (!dto.OptionListLabels.IsNullOrEmpty(false)) {
                            dto.OptionListLabels = ExpandOptionList(configChain, engine, variable, dto.OptionListLabels, out var expanded2);
                            // update is kept true once any of value, labels or values has been
                            // expanded.
                            update = expanded2 || update;
                        }

                        if (!dto.OptionListValues.IsNullOrEmpty(false)) {
                            dto.OptionListValues = ExpandOptionList(configChain, engine, variable, dto.OptionListValues, out var expanded2);
                            update = expanded2 || update;
                        }
                    }

                    if (update || variable.Namespace.Name == configuration.VariableNamespace.Name) {
                        result.Add(dto);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Each option is expanded on its own. A successful expansion is split into lines, dropping
        /// empty ones, and each line is passed through CommaDelimitedStringToList, so one option
        /// can produce several entries. An option that fails to expand is kept unchanged. The out
        /// flag is true if at least one option expanded.
        /// </summary>
        private string[] ExpandOptionList(string fullConfigurationName, QueryExpansionEngine queryExpansionEngine, Variable variable, string[] optionList, out bool expanded) {
            expanded = false;
            List<string> expandedValues = new List<string>();
            foreach (string option in optionList) {
                var expandedValue = option;
                if (queryExpansionEngine.TryExpand(option, out var descriptor, out var message)) {
                    expandedValue = descriptor.ToString();
                    // For example, an option that expands to "x\r\n\r\ny" gives the two lines "x"
                    // and "y", because the empty line between them is removed.
                    var values = expandedValue.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var v in values) {
                        var list = v.CommaDelimitedStringToList();
                        foreach (var expandedValueItem in list) {
                            expandedValues.Add(expandedValueItem);
                        }
                    }

                    expanded = true;
                }
                else {
                    _log.Warning("Build", "The value options of  variable '" + variable.Name + "' with namespace '" + variable.Namespace.Name + "' could not be expanded for configuration '" +
                                          fullConfigurationName + "': " + message + " ");
                    expandedValues.Add(expandedValue);
                }
            }

            return expandedValues.ToArray();
        }

        /// <summary>
        /// Returns, keyed by variable name, the label and value pairs of every radio button,
        /// selection or multiple selection prompt that has expression expansion turned on.
        /// Variables of Unknown element type and variables without such a prompt are left out.
        /// </summary>
        public IDictionary<string, List<KeyValuePair<string, string>>> GetExpandedVariablePrompts(Configuration configuration) {
            IList<Variable> variables = configuration.VariableNamespace.GetAllVariables(excludeRootNamespace: true);
            var result = new Dictionary<string, List<KeyValuePair<string, string>>>();

            QueryExpansionEngine engine = null;
            if (engine == null) {
                var rootDescriptor = RootDescriptorFactory.ForBuildStartVariables(_buildUIDataCache.GetConfig(configuration.Id), configuration.Project,
                    configuration.Description, _serverInfo.HostUrl, _serverInfo.HostName);
                engine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(configuration.VariableNamespace, true), rootDescriptor);
            }

            foreach (var variable in variables) {
                if (variable.ElementType == ElementType.Unknown) {
                    continue;
                }

                var prompt = configuration.VariablePrompts.FirstOrDefault(x => x.Variable.Id == variable.Id);
                if (prompt == null || !prompt.ExpandExpressionsInOptions) {
                    continue;
                }

                if (prompt.PromptType != PlugInPropertyType.RadioButtonSelection && prompt.PromptType != PlugInPropertyType.Selection && prompt.PromptType != PlugInPropertyType.MultipleSelection) {
                    continue;
                }

                var configChain = configuration.Project.Name + ":" + configuration.Name;
                string[] labels = null;
                if (!prompt.OptionListLabels.IsNullOrEmpty(false)) {
                    // The expansion flag is discarded here; labels and values are used as
                    // expanded, or as the originals where expansion failed.
                    labels = ExpandOptionList(configChain, engine, variable, prompt.OptionListLabels, out var _);
                }

                string[] values = null;
                if (!prompt.OptionListValues.IsNullOrEmpty(false)) {
                    values = ExpandOptionList(configChain, engine, variable, prompt.OptionListValues, out var _);
                }

                // With no labels, the values double as labels, so each pair then has the same text
                // on both sides.
                if (labels == null) {
                    labels = values;
                }

                if (labels != null) {
                    var options = new List<KeyValuePair<string, string>>();
                    for (int i = 0; i < labels.Length; i++) {
                        string label = labels[i];
                        // Pairs follow the label count. With 3 labels and 2 values, the third pair
                        // gets a null value; values beyond the label count are dropped.
                        string value = values == null || i >= values.Length ? null : values[i];
                        options.Add(new KeyValuePair<string, string>(label, value));
                    }

                    // Entries are keyed by variable name only, so a later variable with the same
                    // name in another namespace replaces an earlier one.
                    result[variable.Name] = options;
                }
            }

            return result;
        }

        /// <summary>
        /// Saves any open transaction on the current session, logging and swallowing errors, and
        /// then starts a background task to refresh this build in the build UI cache. The task is
        /// not awaited, so the method returns before the cache is updated, and errors inside the
        /// task are only logged.
        /// </summary>
        public void SaveAndRefreshBuildCache(Build build) {
            try {
                // Save changes on main thread to verify no errors happen
                if (_session.Database.HasTransaction()) {
                    _session.Database.SaveChanges();
                }
            }
            catch (Exception e) {
                _log.Debug("Build Manager", $"An error occurred while saving before refreshing build cache : {e.ToDetailedString()}");
            }

            // Update builds again on a separate thread
            Task.Run(() => {
                try {
                    using ISession session = _sessionFactory.CreateSessionAsSystem();
                    var buildUIDataCache = session.Resolve<IBuildUIDataCache>(false);
                    // The build's configuration id and build id are read when the task runs, not
                    // when the method is called.
                    buildUIDataCache.UpdateBuild(build.Configuration.Id, build.Id);
                }
                catch (Exception ex) {
                    _log.Debug("Build Manager", $"An error occurred while updating build cache: {ex.ToDetailedString()}");
                }
            });
        }
    }
}
