using Alphaleonis.Win32.Filesystem;
using Continua.API.PlugIns;
using Continua.Common.Enums;
using Continua.Modules.Builds.API.Metrics;
using Continua.Modules.Builds.BuildUI;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.Metrics;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Reports;
using Continua.Shared;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;
using Continua.Stepping;
using Continua.Stepping.Common;
using Continua.Variables.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Continua.Modules.Builds
{
    internal partial class BuildManager : IBuildManager
    {
        #region Public Methods

        /// <summary>
        /// Applies a state change under the build's lock, saves it and its history, then publishes
        /// a state-changed message. Returns Persisted when nothing needed saving, when the save was
        /// skipped, or when the save worked but later processing failed.
        /// </summary>
        public virtual BuildStatusUpdateResult TryUpdateStatus(Build build, BuildState newState, bool forceStateChange, bool updateStatusHistory, string message)
        {
            BuildState prevState;
            bool updated = false;
            BuildStatusUpdateResult saveResult = BuildStatusUpdateResult.Persisted;

            try
            {
                // Null becomes empty so the comparison with StatusMessage below is consistent.
                // Longer messages are cut to 10240 characters, with "…" added.
                message = String.IsNullOrEmpty(message) ? String.Empty : message.Truncate(10240, "…");

                prevState = build.State;

                // With the same state and the same message, this returns before the lock and the
                // save, even when forceStateChange is set.
                if (newState == prevState)
                {
                    //If the new State is the same as the old one and there is no message, just return.
                    if (string.Equals(build.StatusMessage, message))
                    {
                        return BuildStatusUpdateResult.Persisted;
                    }
                }
                else
                {
                    // Rejected transitions report Persisted, so callers treat them like a normal
                    // save and don't retry.
                    if (prevState.IsStopping() && !newState.IsFinished())
                    {
                        //Stopping can only transition to Stopped or Panicked
                        return BuildStatusUpdateResult.Persisted;
                    }

                    //Don't re-classify a completed build as failed, stopped, or panicked.
                    //This can happen if a step times out or panics after the build failed on a previous step
                    if (prevState.IsTerminated() && newState.IsFailureOrStopped())
                    {
                        _log.Debug("BuildManager.UpdateStatus", "Not reclassifying already-finished build {0} with build number {1} from {2} to {3}",
                            build.Id, build.BuildNumber, prevState, newState);
                        return BuildStatusUpdateResult.Persisted;
                    }
                }

                // Captured before the save so a change in summary state alone still counts as a
                // change further down.
                BuildSummaryState resultState = build.SummaryState;

                _log.Debug("BuildManager.UpdateStatus", "setting new state for build {0} with build number {1} to {2} with message '{3}'",
                    build.Id, build.BuildNumber, newState, message);

                // Saves for the same build id are serialised. A build that was deleted or never
                // saved is skipped here, and updated stays false.
                _buildLockList.WithLock(build.Id, id =>
                {
                    //the build may have been deleted while we were waiting for a lock, so check that it
                    //is still in the database first, before saving.
                    if (build != null && build.Id != -1 && _session.Database.Contains<Build>(build))
                    {
                        build.SetState(newState);
                        build.StatusDateTime = DateTime.UtcNow;    //We always store DateTimes in UTC 
                        build.StatusMessage = message;

                        //if this is the first time this build is stopped, update finished details
                        if (prevState == BuildState.BuildStopping || prevState == BuildState.BuildStopping)
                        {
                            if (newState == BuildState.BuildStoppedByUser)
                            {
                                //mark all the stages that are still stopping as stopped
                                foreach (Stage stage in build.Stages.Where(s => s.State == BuildState.BuildStopping))
                                {
                                    UpdateStageStatus(stage, BuildState.StageStopped, false);
                                }

                                //if there are stages have they have finished but don't have the ended date set, use the last stage that finsished
                                //this is because when a build is stopped mid running this date does not get set so we end up using the build finished date which
                                //can we up being different to the last finish date. this causes the estimated remaining time to calculate correctly.
                                var lastFinishedStage = build.Stages.Where(s => s.Started != null && s.Finished != null).OrderByDescending(s => s.Finished).FirstOrDefault();
                                build.Finished = lastFinishedStage?.Finished ?? DateTime.UtcNow;
                            }
                        }

                        // The running action is cleared on every saved status change, not only
                        // when the build finishes.
                        build.RunningActionId = null;
                        build.RunningActionName = string.Empty;
                        build.RunningActionType = string.Empty;

                        try
                        {
                            if (updateStatusHistory)
                            {
                                //insert the new state
                                _log.Debug("BuildManager.UpdateStatus", "Storing new state {0} and message '{1}' to build status history for build {2} with build number {3} and previous state {4}",
                                    newState, message, build.Id, build.BuildNumber, prevState);

                                BuildStatus newBuildStatus = new BuildStatus(build.Id, newState, build.StatusDateTime, message);
                                _session.Database.Insert<BuildStatus>(newBuildStatus);
                            }

                            _log.Debug("BuildManager.UpdateStatus", "Saving new state {0} and message '{1}' for build {2} with build number {3} and previous state {4}",
                                newState, message, build.Id, build.BuildNumber, prevState);

                            //Commit to the database
                            _session.Database.SaveChanges();
                            updated = true;
                        }
                        catch (Exception ex)
                        {
                            // Rolls back the partial history insert so the session isn't left
                            // dirty for the next save.
                            _session.Database.RollbackTransaction(true);

                            if (ex.IsDatabaseUnavailable())
                            {
                                saveResult = BuildStatusUpdateResult.DatabaseUnavailable;
                                _log.Debug("BuildManager.UpdateStatus", "Deferred saving new state {0} for build {1} with build number {2} - database unavailable: {3}",
                                    newState, build.Id, build.BuildNumber, ex.Message);
                            }
                            else
                            {
                                saveResult = BuildStatusUpdateResult.Failed;
                                _log.Error("BuildManager.UpdateStatus", "An error occurred while saving new state {0} and message '{1}' for build {2} with build number {3} and previous state {4}: {5}",
                                    newState, message, build.Id, build.BuildNumber, prevState, ex.ToDetailedString());
                            }
                        }
                    }
                    else
                    {
                        _log.Debug("BuildManager.UpdateStatus", "Not updating state for build with id {0} to new state {1} and message '{2}' as it has been deleted or has not been saved", id, newState, message);
                    }
                });

                // Not updated: either the save failed (Failed or DatabaseUnavailable) or the build
                // was not in the database. In the second case saveResult is still Persisted.
                if (!updated)
                {
                    return saveResult;
                }

                // A state change or a summary state change is enough for listeners to be told.
                bool stateChanged = prevState != newState || resultState != build.SummaryState;

                //Update the ui data cache and notify any listeners interested in this type of build, and its pipeline and configuration if it is
                if (!stateChanged && !forceStateChange)
                {
                    //Nothing has actually changed, just return
                    return BuildStatusUpdateResult.Persisted;
                }

                var runTriggers = false;

                //Code added to make sure workspace clean up is run when builds are stopped before running steps.
                try
                {
                    if (build == null)
                    {
                        //The most likely reason for a null build at this point is that BuildController terminated the build because
                        //it was orphaned. In this case, the Terminated state has already been set on the build by the calling code.
                        return BuildStatusUpdateResult.Persisted;
                    }

                    // The DTO is mapped before the changeset files and log messages are added to
                    // it, so those additions go into this DTO only.
                    BuildDTO buildDTO = Continua.Shared.Mapping<Build, BuildDTO>.Map(build);
                    _buildUIDataCache.UpdateBuild(buildDTO.Configuration.Id, build.Id);

                    if (!stateChanged)
                    {
                        return BuildStatusUpdateResult.Persisted;
                    }

                    List<Continua.Variables.Common.DataTransferObjects.VariableDTO> variableDTOs = null;
                    if (build.Variables != null)
                    {
                        variableDTOs = Continua.Shared.Mapping<Continua.Shared.Variables.Variable, Continua.Variables.Common.DataTransferObjects.VariableDTO>.Map(
                            build.Variables.GetAllVariables(false, false, false))
                            .ToList();
                    }

                    //Map changesets, but only the first 100 source files in each changeset.
                    if (build.Changesets != null)
                    {
                        // ToDictionary throws if two changeset DTOs share an Id. The outer catch
                        // then logs it and still returns Persisted.
                        var changesetByGUID = buildDTO.Changesets.ToDictionary(x => x.Id, x => x);

                        foreach (var changeset in build.Changesets)
                        {
                            if (changesetByGUID.ContainsKey(changeset.Changeset.Id))
                            {
                                var changesetDTO = changesetByGUID[changeset.Changeset.Id];

                                // Only the first 100 files of each changeset go into the published
                                // message, to keep it bounded.
                                foreach (Continua.Modules.Builds.Repositories.SourceFile file in changeset.Changeset.Files.Take(100))
                                {
                                    var fileDTO = Continua.Shared.Mapping<Continua.Modules.Builds.Repositories.SourceFile, SourceFileDTO>.Map(file);
                                    changesetDTO.Files.Items.Add(fileDTO);
                                }
                            }
                        }
                    }

                    // When triggers run, workspace clean-up is left to them. Otherwise a finished
                    // build is marked as cleanable here.
                    runTriggers = RunBuildCompletedTriggers(build, prevState);

                    if (!runTriggers && build.State.IsFinished())
                    {
                        if (build.Workspace != null && build.Workspace.CanCleanUp == false)
                        {
                            build.Workspace.CanCleanUp = true;
                            _session.Database.SaveChanges();
                        }
                    }

                    // Error, warning and tail log messages are attached only when the summary
                    // state is neither Crashed nor Failed.
                    if (!build.SummaryState.In(BuildSummaryState.Crashed, BuildSummaryState.Failed))
                    {
                        buildDTO.ErrorAndWarningLogMessages = GetAllErrorAndWarningMessages(build.Id);
                        buildDTO.TailLogMessages = GetLastXMessages(build.Id, 50);
                    }

                    _messaging.Publish(new BuildStateChangedMessage(buildDTO, prevState, newState, variableDTOs));
                }
                finally
                {
                    // Runs again here so the workspace is still marked as cleanable when mapping
                    // or publishing throws after the state was saved. If the block above already
                    // set the flag, nothing is saved twice.
                    if (stateChanged && !runTriggers && build.State.IsFinished())
                    {
                        if (build.Workspace != null && build.Workspace.CanCleanUp == false)
                        {
                            build.Workspace.CanCleanUp = true;
                            _session.Database.SaveChanges();
                        }
                    }
                }

                return BuildStatusUpdateResult.Persisted;
            }
            catch (Exception e)
            {
                // The session is rolled back only if it holds unsaved changes, so a later save
                // doesn't commit them by accident.
                if (_session.Database.IsDirty())
                {
                    _session.Database.RollbackTransaction(true);
                }

                // Once the state is persisted, failures in post-save work are logged but never
                // reported as Failed.
                if (updated)
                {
                    // A post-save notification or downstream code failed after we had already persisted the state.
                    // Do not roll this up as Failed, otherwise the caller may recover and put an already-finished build
                    // into Stopping; this can also make older builds appear as a group on the dashboard.
                    if (e.IsDatabaseUnavailable())
                    {
                        _log.Debug("BuildManager.UpdateStatus", "Build {0} status saved, but post-save processing was deferred - database unavailable: {1}",
                            build.Id, e.Message);
                    }
                    else
                    {
                        _log.Error("BuildManager.UpdateStatus", "Build {0} status saved, but an error occurred during post-save processing for new state {1}: {2}",
                            build.Id, newState, e.ToDetailedString());
                    }
                    return BuildStatusUpdateResult.Persisted;
                }

                if (e.IsDatabaseUnavailable())
                {
                    _log.Debug("BuildManager.UpdateStatus", "Deferred updating build status for build {0} to new state {1} - database unavailable: {2}",
                        build.Id, newState, e.Message);
                    return BuildStatusUpdateResult.DatabaseUnavailable;
                }

                _log.Error("BuildManager.UpdateStatus", "An error occurred while updating build status for build {0} with build number {1} to new state {2} : {3}", 
                    build.Id, build.BuildNumber, newState, e.ToDetailedString());

                return BuildStatusUpdateResult.Failed;
            }
        }

        /// <summary>
        /// Returns an empty list when the build has no workspace folder or its log file is missing.
        /// Other errors are logged, unless they are ContinuaExpectedException, and rethrown as a
        /// fault.
        /// </summary>
        public IList<LogMessageDTO> GetAllErrorAndWarningMessages(int buildId)
        {
            try
            {
                var workspaceFolder = _buildController.GetBuildWorkspaceFolder(buildId);

                if (workspaceFolder == null)
                {
                    return new List<LogMessageDTO>();
                }

                ILogReaderSession logReaderSession = null;

                try
                {
                    logReaderSession = _logSessionManager.OpenSessionForReading(workspaceFolder);

                    var log = new Continua.Modules.Builds.Logging.BuildLogReader(buildId, logReaderSession);

                    return log.GetAllErrorAndWarningMessages();
                }
                catch (ResourceNotFoundException)
                {
                    // This can happen if the database knows about the build, but the log file is missing.
                    // Return an empty list.
                    return new List<LogMessageDTO>();
                }
                finally
                {
                    // Runs even if opening the session threw, in which case logReaderSession is
                    // still null.
                    _logSessionManager.CloseSession(logReaderSession);
                }
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                {
                    _log.Error("Build Manager", "An error occurred while getting a list of warning and error messages for build {0}. Details: {1}", buildId, e.ToDetailedString());
                }

                throw (e.AsFault());
            }
        }

        /// <summary>
        /// Same error handling as GetAllErrorAndWarningMessages. messageCount is passed to the log
        /// reader as it is.
        /// </summary>
        public IList<LogMessageDTO> GetLastXMessages(int buildId, int messageCount)
        {
            try
            {
                var workspaceFolder = _buildController.GetBuildWorkspaceFolder(buildId);

                if (workspaceFolder == null)
                {
                    return new List<LogMessageDTO>();
                }

                ILogReaderSession logReaderSession = null;

                try
                {
                    logReaderSession = _logSessionManager.OpenSessionForReading(workspaceFolder);

                    var log = new Continua.Modules.Builds.Logging.BuildLogReader(buildId, logReaderSession);

                    return log.GetLastXMessages(messageCount);
                }
                catch (ResourceNotFoundException)
                {
                    // This can happen if the database knows about the build, but the log file is missing.
                    // Return an empty list.
                    return new List<LogMessageDTO>();
                }
                finally
                {
                    _logSessionManager.CloseSession(logReaderSession);
                }
            }
            catch (Exception e)
            {
                if (!(e is ContinuaExpectedException))
                {
                    _log.Error("Build Manager", "An error occurred while getting a list of warning and error messages for build {0}. Details: {1}", buildId, e.ToDetailedString());
                }

                throw (e.AsFault());
            }
        }

        public void UpdateStatus(Build build, BuildState newState, bool forceStateChange, string message, params object[] args)
        {
            // The message is formatted only when arguments are given. Without them, braces in the
            // message are passed through unformatted.
            if (!String.IsNullOrEmpty(message) && args != null && args.Any())
            {
                message = String.Format(CultureInfo.CurrentCulture, message, args);
            }

            // Status history is always requested from this overload, and the update result is not
            // returned to the caller.
            UpdateStatus(build, newState, forceStateChange, true, message);
        }

        public void UpdateStatus(Build build, BuildState newState, string message, params object[] args)
        {
            UpdateStatus(build, newState, false, message, args);
        }

        public void UpdateStatus(Build build, BuildState newState)
        {
            UpdateStatus(build, newState, false, String.Empty);
        }

        /// <summary>
        /// Do a full save of all build data
        /// </summary>
        /// <param name="build"></param>
        public virtual void UpdateBuild(Build build)
        {
            _session.Database.SaveChanges();
        }

        /// <summary>
        /// Refresh the given build from the database.
        /// </summary>
        /// <param name="build"></param>
        public void Refresh(Build build)
        {
            _session.Database.Refresh<Build>(build);
        }

        /// <summary>
        /// Get the Stage with the given id.
        /// </summary>
        /// <param name="id"></param>
        /// <param name="throwIfNotFound"></param>
        /// <returns></returns>
        public Stage GetStageById(Guid id, bool throwIfNotFound = true)
        {
            Stage retObj = _session.Database.Get<Stage>(id);

            if (retObj == null && throwIfNotFound)
            {
                throw new ResourceNotFoundException("stage", "id", id);
            }

            return retObj;
        }

        /// <summary>
        /// Returns a failed result, never an exception, when the workspace path is blank or
        /// missing. A failure from the hash generator gets a stage and build prefix.
        /// </summary>
        public FuncResult<Dictionary<string, string>> GetBuildWorkspaceHashesForStage(Stage stage)
        {
            var hashResult = new FuncResult<Dictionary<string, string>>();

            string hashedDirectory = stage.Build?.Workspace?.LocalLocation;

            if (string.IsNullOrWhiteSpace(hashedDirectory))
            {
                hashResult.ErrorMessage = $"Workspace folder is missing when computing workspace hash for stage '{stage.Name}' of build '{stage.Build.Version}'.";
                return hashResult;
            }

            if (!Directory.Exists(hashedDirectory))
            {
                hashResult.ErrorMessage = $"Workspace folder '{hashedDirectory}' does not exist when computing workspace hash for stage '{stage.Name}' of build '{stage.Build.Version}'.";
                return hashResult;
            }

            var generator = new DirectoryHashGenerator();

            // Exclude directories that constantly change due to the pipeline, they don't need to be part of the hash.
            var ignorePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "__variables\\**",
                    "_CI_ChangesetDetails.xml",
                    "__ci_build_log\\**",
                    ReportUtilities.ReportsManifestRelativeFilePath + "\\**",
                    ".ci_action_reports\\**",
                    ".manifest.json"
                };

            hashResult = generator.ComputeHash(hashedDirectory, ignorePaths);

            if (!hashResult.Success)
            {
                hashResult.ErrorMessage = $"Could not compute workspace hash for stage '{stage.Name}' of build '{stage.Build.Version}': {hashResult.ErrorMessage}";
            }

            return hashResult;
        }


        /// <summary>
        /// Get the initial stage variables for the given stage. This is a variable namespace that contains the variables
        /// that were in the workspace folder when the stage was started. This is useful for reverting the workspace to the
        /// state it was in when the stage was started, for example when requeuing a stage using an alternate workspace.
        /// </summary>
        /// <param name="stage"></param>
        /// <returns></returns>
        /// <exception cref="ContinuaExpectedException"></exception>
        public Continua.Shared.Variables.VariableNamespace GetInitialVariableNamespaceForStage(Stage stage)
        {
            // The initial variables are read from the workspace folder, so the workspace must
            // still exist on disk.
            string hashedDirectory = stage.Build?.Workspace?.LocalLocation;

            if (string.IsNullOrWhiteSpace(hashedDirectory))
            {
                throw new ContinuaExpectedException($"Workspace folder is missing when getting initial variables for stage '{stage.Name}' of build '{stage.Build.Version}'.");
            }

            if (!Directory.Exists(hashedDirectory))
            {
                throw new ContinuaExpectedException($"Workspace folder '{hashedDirectory}' does not exist when getting initial variables for stage '{stage.Name}' of build '{stage.Build.Version}'.");
            }

            var variableNamespace = Continua.Shared.Variables.VariableUtilities.DeserialiseInitialStageVariableNamespace(hashedDirectory, _log);

            if (variableNamespace == null)
            {
                throw new ContinuaExpectedException($"Could not deserialise initial stage variables when getting initial variables for stage '{stage.Name}' of build '{stage.Build.Version}'.");
            }

            return variableNamespace;
        }


        /// <summary>
        /// Queue the given stage again for the build. This is useful for example when a stage has failed but
        /// has a retry count configured or when an alternative workspace was used and a new workspace is required to rerun the stage.
        /// This will do the following:
        /// 1. Revert the resued or alternative workspace folder to the state it was in when the original stage step finished running. This means restoring the build variables 
        ///    to the state they were in, then creating a new ChangeSetsDetails.xml file from scratch to be used for the rerun.
        /// 2. Create a new stage entry representing the rerun in the database. The original stage is kept as well since those build results are still valid.
        /// </summary>
        /// <param name="stage"></param>
        /// <param name="configurationVersionNumber">The configuration version number to queue the stage against. This may be different to the build's current configuration version
        /// as the stage might be retried after a configuration change. If the configuration version number is not found, the build's current configuration version will be used instead.</param>
        /// <param name="variables">Any new variables that should be set on the build before requeuing the stage. This is useful for example when requeuing a stage with a new version number.</param>
        public (bool Success, string Message) CreateRequeuedStage(Stage stage, int configurationVersionNumber, Dictionary<string, string> variables)
        {
            // Captured before the new stage is created so the requeued stage can be linked in
            // front of the same next stage.
            Stage nextStage = stage.Next;

            StageDefinition stageDefinition = stage.StageDefinition;
            ConfigurationVersion configurationVersion = stageDefinition?.ConfigurationVersion;

            if (configurationVersion == null)
            {
                return (false, $"Configuration version is missing when requeuing stage '{stage.Name}' of build '{stage.Build.Version}'.");
            }

            if (configurationVersion.Version != configurationVersionNumber)
            {
                // The original stage's configuration version does not match the configuration version number we are requeuing against,
                // so use the configuration version from the configuration version number instead.
                configurationVersion = stage.Build.Configuration.Versions.FirstOrDefault(cv => cv.Version == configurationVersionNumber);

                if (configurationVersion == null)
                {
                    // If the configuration version number still cannot be found, fallback to the build's latest one as this is how the pipeline was originally being once queued
                    configurationVersion = stage.Build.Configuration.Latest;
                }

                StageDefinition originalStageDefinition = stageDefinition;

                // Matching goes from most to least specific: edit id, then order plus name, then
                // name alone. If Latest is also null, all three lookups give null and the method
                // returns an error.
                stageDefinition = configurationVersion?.Stages.FirstOrDefault(s => s.StageEditId == stageDefinition.StageEditId);

                if (stageDefinition == null)
                {
                    stageDefinition = configurationVersion?.Stages.FirstOrDefault(s => s.StageOrder == originalStageDefinition.StageOrder && s.Name == originalStageDefinition.Name);
                }

                if (stageDefinition == null)
                {
                    stageDefinition = configurationVersion?.Stages.FirstOrDefault(s => s.Name == originalStageDefinition.Name);
                }

                if (stageDefinition == null)
                {
                    return (false, $"Matching stage definition for stage '{stage.Name}' of build '{stage.Build.Version}' not found in configuration version: {configurationVersionNumber}");
                }
            }

            // Checked on whichever definition was chosen, including the original when the versions
            // match.
            if (stageDefinition.Enabled == false)
            {
                return (false, $"Matching stage definition for stage '{stage.Name}' of build '{stage.Build.Version}' in configuration version: {configurationVersionNumber} in not currently enabled");
            }

            string hashedDirectory = stage.Build.Workspace?.LocalLocation;

            if (string.IsNullOrWhiteSpace(hashedDirectory))
            {
                return (false, $"Workspace folder is missing when requeuing stage '{stage.Name}' of build '{stage.Build.Version}'.");
            }

            // The ordering of these operations is important.
            // First, restore the build variables to the state they were in when the original stage started, just in case the previous run of the stage
            // modified or removed variables that were there on the initial stage run. This is necessary to ensure Continua Variables
            // functions that were created by the check/update steps are reverted, etc, since the ChangeSetHandler takes these into
            // account when generating the ChangeSetsDetails list during the 'Run check/update' step.
            if (!Continua.Shared.Variables.VariableUtilities.RevertBuildVariablesToInitialStageVariables(hashedDirectory))
            {
                return (false, $"Could not revert build variables to initial stage variables before requeuing stage '{stage.Name}' of build '{stage.Build.Version}'.");
            }

            // The build's variables should now exist without any modifications done to this point by the pipeline, but including function variables. Now finalise the workspace back to the state it was in
            // at the point of the run check/update step. This is necessary because the ChangeSetHandler will modify the project status tables in each
            // checkout directory, and adjust the Revision and Version timestamps when applicable. This data is necessary to regenerate the correct
            // ChangeSetsDetails.xml file for the requeued stage.
            var initialVariableNamespace = Continua.Shared.Variables.VariableUtilities.DeserialiseInitialStageVariableNamespace(hashedDirectory, _log);

            if (initialVariableNamespace == null)
            {
                return (false, $"Could not deserialise initial stage variables to build variables before requeuing stage '{stage.Name}' of build '{stage.Build.Version}'.");
            }

            foreach (var variable in initialVariableNamespace.Variables)
            {
                stage.Build.Variables.SetValue(variable.Name, variable.Value);
            }

            if (variables != null)
            {
                // Caller-supplied variables are applied last, so they win over initial values with
                // the same name.
                foreach (var kvp in variables)
                {
                    stage.Build.Variables.SetValue(kvp.Key, kvp.Value);
                }
            }

            var newStage = new Stage(stage.Build, stageDefinition, stage);
            newStage.Next = nextStage;
            // A RequeueCount above zero marks this stage as a rerun. UpdateBuildMetricTotals
            // relies on it to count each stage only once.
            newStage.RequeueCount = stage.RequeueCount + 1;
            // The new stage starts unfinished, even if the stage it was made from had finished.
            newStage.Finished = null;

            _session.Database.Insert<Stage>(newStage);

            //Update the previous 'next stage' with ourselves
            if (nextStage != null)
            {
                // Completes the two-way link: old stage, then the new stage, then the next stage.
                nextStage.Previous = newStage;
            }

            // The stage is set to Staged before the build, so the build's Staged update sees a
            // queued stage.
            UpdateStageStatus(newStage, BuildState.StageRequeued, false);

            Build build = newStage.Build;
            // The build is reopened: its finish time is cleared so it is treated as running again.
            build.Finished = null;
            build.LastContinued = DateTime.UtcNow;

            UpdateStatus(build, BuildState.StageRequeued, $"Requeuing stage '{stage.Name}' of build '{build.Version}'");
            
            // Compares the chosen definition's version with the latest version only to pick the
            // wording of the result message.
            string message = stageDefinition.ConfigurationVersion.Version == stage.Build.Configuration.Latest.Version ? "The latest version" : "The previously run version";
            message = $"{message} of stage '{stage.Name}' of build '{build.Version}'";

            return (true, message);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Rebuilds the build totals from scratch by walking back from the last stage. Stopped
        /// stages are skipped, and for a stage that was requeued only its newest attempt is
        /// counted.
        /// </summary>
        void UpdateBuildMetricTotals(IList<MetricCalculatorPlugIn> calculators, Build build)
        {
            Stage finalStage = build.Stages.FirstOrDefault(x => x.IsLast);

            if (finalStage == null)
            {
                return;
            }

            // Cleared first so totals from an earlier call are not added in twice.
            build.Metrics.Clear();

            var totals = new Dictionary<string, MetricTotal>();
            Stage currentStage = finalStage;

            while (currentStage != null)
            {
                if (currentStage.State == BuildState.StageStopped)
                {
                    currentStage = currentStage.Previous;
                    continue;
                }

                if (currentStage.Metrics.Count > 0)
                {
                    foreach (MetricCalculatorPlugIn calculator in calculators)
                    {
                        var metrics = currentStage.Metrics.Where(m => m.Category == calculator.Category).ToList();

                        if (metrics.Count < 1)
                        {
                            continue;
                        }

                        // These counts are passed to CombineMetrics so a calculator can weight the
                        // running total against this stage's values. Both are 0 when the
                        // calculator has no count metric or the stage lacks it.
                        var accumulatedTotalsValueCount = 0M;
                        var currentMetricValueCount = 0M;

                        if (calculator.ValueCountMetricName != null)
                        {
                            var currentMetricTotalValueCount = metrics.FirstOrDefault(m => m.Name == calculator.ValueCountMetricName);

                            if (currentMetricTotalValueCount != null)
                            {
                                currentMetricValueCount = currentMetricTotalValueCount.Value;

                                // This is the total of the count metric from the stages already
                                // walked, read before this stage's values are merged in.
                                if (totals.TryGetValue(currentMetricTotalValueCount.Key, out MetricTotal accumulatedTotalsValueTotal) && accumulatedTotalsValueTotal != null)
                                {
                                    accumulatedTotalsValueCount = accumulatedTotalsValueTotal.Value;
                                }
                            }
                        }

                        foreach (MetricTotal metric in metrics)
                        {
                            if (totals.TryGetValue(metric.Key, out MetricTotal total) && total != null)
                            {
                                total.Value = calculator.CombineMetrics(metric.Name, total.Value, metric.Value, accumulatedTotalsValueCount, currentMetricValueCount);
                            }
                            else
                            {
                                // The first stage seen for a key is cloned, so later merging
                                // changes the build's copy and not the stage metric.
                                var newTotal = metric.Clone() as MetricTotal;

                                if (newTotal != null)
                                {
                                    totals.Add(newTotal.Key, newTotal);
                                    build.Metrics.Add(newTotal);
                                }
                            }
                        }
                    }
                }

                // Steps back past requeued attempts to the stage with RequeueCount 0, and the step
                // below then moves past that one too. For example, in A, B, B(requeue 1), only the
                // requeued B and A are counted.
                while (currentStage != null && currentStage.RequeueCount > 0)
                {
                    currentStage = currentStage.Previous;
                }

                if (currentStage != null)
                {
                    currentStage = currentStage.Previous;
                }
            }
        }

        /// <summary>
        /// Reads the metrics for a stage from teh stages log and calculates the totals for that stage.
        /// </summary>
        /// <param name="stage"></param>
        public void UpdateMetricTotals(Stage stage, ILogReaderSession logSession)
        {
            Build build = stage.Build;

            var log = new Continua.Modules.Builds.Logging.BuildLogReader(build.Id, logSession);

            IList<Metric> metrics = log.GetMetrics(stage.Id);

            // Plug-in instances are created on each call. Types that don't create a
            // MetricCalculatorPlugIn are skipped.
            var manager = new PlugInManager<MetricCalculatorPlugIn>();
            IEnumerable<System.Type> selectables = manager.GetPlugInTypes();

            var calculators = new List<MetricCalculatorPlugIn>();

            foreach (System.Type type in selectables)
            {
                var metricCalculator = manager.CreateInstance(type, null, MultiSelectArrayFormat.Json) as MetricCalculatorPlugIn;

                if (metricCalculator != null)
                {
                    calculators.Add(metricCalculator);
                    var total = Continua.Shared.Mapping<Continua.Modules.Builds.Common.Services.DataTransferObjects.MetricTotalDTO, Metrics.MetricTotal>.Map(metricCalculator.Calculate(metrics));

                    // Appended, not replaced, so calling this twice for the same stage adds its
                    // metrics twice.
                    stage.Metrics.AddRange(total);
                }
            }

            UpdateBuildMetricTotals(calculators, build);
            _session.Database.SaveChanges();
        }

        #endregion
    }
}
