using System;
using System.Collections.Generic;
using Continua.Membership;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.Common;
using Continua.Services;
using Continua.Stepping.Common;
using Continua.Modules.Builds.Repositories;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Alphaleonis.Win32.Filesystem;
using File = Alphaleonis.Win32.Filesystem.File;
using System.Threading.Tasks;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Services
{
    /// <summary>
    /// The build log service.
    /// </summary>
    internal class BuildLogService : ServiceBase, IBuildLogService
    {
        #region Private Fields

        private readonly ILogSessionManager _logSessionManager;
        private readonly IBuildManager _buildManager;
        private readonly IBuildController _buildController;
        private readonly ILogger _log;
        #endregion
        #region Public Methods

        public BuildLogService(ISession session, IAuthorizationManager authorizationManager, ILogSessionManager logSessionManager, IBuildController buildController, IBuildManager buildManager, ILogger log) : base(session, authorizationManager)
        {
            _logSessionManager = logSessionManager;
            _buildManager = buildManager;
            _buildController = buildController;
            _log = log;
        }

        private string GetBuildWorkspaceFolder(int buildId)
        {
            return _buildController.GetBuildWorkspaceFolder(buildId);
        }

        /// <summary>
        /// Gets a list of stages.
        /// </summary>
        /// <param name="buildId">The id of the build.</param>
        /// <returns>The list of stages.</returns>
        public IList<StageDTO> GetStages(int buildId)
        {
            try
            {
                var buildWorkspaceFolder = GetBuildWorkspaceFolder(buildId);
                // A null workspace folder means the build has no workspace yet, so an empty list
                // is returned rather than an error.
                if(buildWorkspaceFolder == null)
                {
                    // The build has not started working yet
                    return new List<StageDTO>();
                }

                // Kept outside the try so the finally block can close it; it stays null if opening
                // fails, and CloseSession then receives null.
                ILogReaderSession session = null;
                try
                {
                    session = _logSessionManager.OpenSessionForReading(buildWorkspaceFolder);
                    var reader = new Logging.BuildLogReader(buildId, session);

                    return reader.GetStages(false, null);
                }
                catch(ResourceNotFoundException)
                {
                    // The build hasn't started working yet
                    return new List<StageDTO>();
                }
                finally
                {
                    _logSessionManager.CloseSession(session);
                }
            }
            catch(Exception ex)
            {
                // Expected exceptions are passed on without logging; every exception is converted
                // to a fault for the service boundary.
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Build Log Service", "An error occurred while getting a list of stages for build {0}. Details: {1}",
                        buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets a list of actions.
        /// </summary>
        /// <param name="buildId">The id of the build.</param>
        /// <param name="stageId">The id of the stage containing the actions.</param>
        /// <param name="parentActionId">The id of the parent action (only applicable to nested actions).</param>
        /// <param name="parentExecutionId">The id of the parent execution (only applicable to nested actions).</param>
        /// <returns>The list of actions.</returns>
        public IList<ActionDTO> GetActions(int buildId, Guid stageId, Guid? parentActionId, Guid? parentExecutionId)
        {
            try
            {
                var buildWorkspaceFolder = GetBuildWorkspaceFolder(buildId);
                if(buildWorkspaceFolder == null)
                {
                    // The build has not started working yet
                    return new List<ActionDTO>();
                }

                ILogReaderSession session = null;
                try
                {
                    session = _logSessionManager.OpenSessionForReading(buildWorkspaceFolder);
                    var reader = new Logging.BuildLogReader(buildId, session);

                    return reader.GetActions(stageId, parentActionId, parentExecutionId, null);
                }
                catch(ResourceNotFoundException)
                {
                    // The build hasn't started working yet
                    return new List<ActionDTO>();
                }
                finally
                {
                    _logSessionManager.CloseSession(session);
                }
            }
            catch(Exception ex)
            {
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Build Log Service", "An error occurred while getting a list of actions for stage {0} of build {1}. Details: {2}",
                        stageId, buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets a list of log messages.
        /// </summary>
        /// <param name="buildId">The id of the build.</param>
        /// <param name="executionId">The id of the execution to get messages for.</param>
        /// <param name="parentId">The id of the parent message (if empty, all messages without a parent are retrieved).</param>
        /// <param name="startRow">The index of the first row to get.</param>
        /// <param name="totalRows">The total number of rows to get.</param>
        /// <returns>A list of messages.</returns>
        public IList<Message> GetMessages(int buildId, Guid executionId, int? parentId, int startRow, int totalRows)
        {
            try
            {
                var buildWorkspaceFolder = GetBuildWorkspaceFolder(buildId);
                if(buildWorkspaceFolder == null)
                {
                    // The build has not started working yet
                    return new List<Message>();
                }

                ILogReaderSession session = null;
                try
                {
                    session = _logSessionManager.OpenSessionForReading(buildWorkspaceFolder);
                    var reader = new Logging.BuildLogReader(buildId, session);

                    return reader.GetMessages(executionId, parentId, startRow, totalRows, null);
                }
                catch(ResourceNotFoundException)
                {
                    // The build hasn't started working yet
                    return new List<Message>();
                }
                finally
                {
                    _logSessionManager.CloseSession(session);
                }
            }
            catch(Exception ex)
            {
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Build Log Service", "An error occurred while getting a list of messages for execution {0} of build {1}. Details: {2}",
                        executionId, buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets a list of messages to provide when loading the log with the tail (bottom) showing.
        /// </summary>
        /// <param name="buildId">The id of the build.</param>
        /// <param name="executionId">The id of the execution to get messages for.</param>
        /// <param name="parentId">The id of the parent message (if empty, all messages without a parent are included).</param>
        public IList<Message> GetTailMessages(int buildId, Guid executionId, int? parentId)
        {
            try
            {
                var buildWorkspaceFolder = GetBuildWorkspaceFolder(buildId);
                if(buildWorkspaceFolder == null)
                {
                    // The build has not started working yet
                    return new List<Message>();
                }

                ILogReaderSession session = null;
                try
                {
                    session = _logSessionManager.OpenSessionForReading(buildWorkspaceFolder);
                    var reader = new Logging.BuildLogReader(buildId, session);

                    return reader.GetTailMessages(executionId, parentId);
                }
                catch(ResourceNotFoundException)
                {
                    // The build hasn't started working yet
                    return new List<Message>();
                }
                finally
                {
                    _logSessionManager.CloseSession(session);
                }
            }
            catch(Exception ex)
            {
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Build Log Service", "An error occurred while getting a list of messages for execution {0} of build {1}. Details: {2}",
                        executionId, buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets the latest log updates.
        /// </summary>
        /// <param name="buildId">The id of the build.</param>
        /// <param name="itemsToUpdate">The items which need updating.</param>
        /// <param name="messageBatchSize">The number of rows to fetch at once when updating a log item's subitems.</param>
        /// <returns>The log updates.</returns>
        public LogUpdatesDTO GetUpdates(int buildId, LogItemsToUpdateDTO itemsToUpdate, int messageBatchSize)
        {
            try
            {
                var logUpdates = new LogUpdatesDTO();

                var buildWorkspaceFolder = GetBuildWorkspaceFolder(buildId);
                if(buildWorkspaceFolder == null)
                {
                    // The build has not started working yet
                    return logUpdates;
                }

                var wasUpdated = false;

                ILogReaderSession session = null;
                try
                {
                    session = _logSessionManager.OpenSessionForReading(buildWorkspaceFolder);
                    var reader = new Logging.BuildLogReader(buildId, session);
                    DateTime? timeLastUpdated;

                    // Check for new stages and actions
                    timeLastUpdated = itemsToUpdate.GetLastUpdatedDateTime();
                    var stages = reader.GetStages(false, timeLastUpdated);
                    logUpdates.Stages = stages;

                    // Check for new actions and executions within stages
                    foreach(var stageDto in itemsToUpdate.Stages)
                    {
                        timeLastUpdated = stageDto.GetLastUpdatedDateTime();
                        foreach(var action in reader.GetActions(stageDto.StageId, null, null, timeLastUpdated))
                        {
                            var newAction = new NewActionDTO(action);
                            newAction.ParentRowId = stageDto.RowId;
                            newAction.ParentItemId = stageDto.StageId;
                            logUpdates.Actions.Add(newAction);
                            wasUpdated = true;
                        }
                    }

                    // Check for new actions and executions within actions and executions
                    foreach(var logItem in itemsToUpdate.Actions)
                    {
                        // Items without an action id cannot be queried for executions, so they are
                        // skipped.
                        if(logItem.ActionId == null)
                            continue;

                        timeLastUpdated = logItem.GetLastUpdatedDateTime();
                        var executions = reader.GetExecutions(logItem.ActionId.Value, logItem.ExecutionId, null);
                        // A missing or empty execution list is skipped, so the indexed read
                        // further on always has an element to return.
                        if(executions == null || executions.Count < 1)
                            continue;

                        // Only executions changed since the item's last update are sent; the
                        // full list above still serves the messages and child actions below.
                        foreach(var executionDto in reader.GetExecutions(logItem.ActionId.Value, logItem.ExecutionId, timeLastUpdated))
                        {
                            var newExecution = new NewExecutionDTO(executionDto);
                            newExecution.ParentRowId = logItem.RowId;
                            newExecution.ParentItemId = logItem.ActionId;
                            logUpdates.Executions.Add(newExecution);
                            wasUpdated = true;
                        }

                        // Messages and nested actions are only read when the action has exactly
                        // one execution; with several executions only the execution rows are sent.
                        // The zero case cannot reach here because the count check above skips it.
                        if(executions.Count <= 1)
                        {
                            var execution = executions[0];
                            var currentChildMessageCount = logItem.CurrentChildMessageCount.GetValueOrDefault();
                            // A negative child count marks an item that has hit the per-execution
                            // message limit, so no further messages or child actions are fetched
                            // for it.
                            if(currentChildMessageCount >= 0)
                            {
                                // The current child count is used as the start row, so only
                                // messages past those the viewer already has are returned, at most
                                // messageBatchSize of them. For example, a count of 40 and a batch
                                // of 25 returns rows 40 to 64.
                                foreach(var message in reader.GetMessages(execution.Id, null, currentChildMessageCount, messageBatchSize, timeLastUpdated))
                                {
                                    var messageGroup = message as MessageGroup;
                                    var newMessage = messageGroup == null ? new NewMessage(message) : new NewMessageGroup(messageGroup);
                                    newMessage.ParentRowId = logItem.RowId;
                                    newMessage.ParentItemId = logItem.ActionId;
                                    logUpdates.Messages.Add(newMessage);
                                    wasUpdated = true;
                                }

                                // If there's an existing action, it might have new child actions (e.g. a call to a runbook)
                                foreach(var action in reader.GetActions(logItem.StageId, logItem.ActionId, execution.Id, timeLastUpdated))
                                {
                                    var newAction = new NewActionDTO(action);
                                    newAction.ParentRowId = logItem.RowId;
                                    newAction.ParentItemId = logItem.ActionId;
                                    logUpdates.Actions.Add(newAction);
                                    wasUpdated = true;
                                }
                            }
                        }
                    }

                    // Check for new actions within executions
                    foreach(var logItem in itemsToUpdate.Executions)
                    {
                        if(logItem.ExecutionId == null)
                            continue;

                        timeLastUpdated = logItem.GetLastUpdatedDateTime();
                        foreach(var action in reader.GetActions(logItem.StageId, logItem.ActionId, logItem.ExecutionId, timeLastUpdated))
                        {
                            var newAction = new NewActionDTO(action);
                            newAction.ParentRowId = logItem.RowId;
                            newAction.ParentItemId = logItem.ExecutionId;
                            logUpdates.Actions.Add(newAction);
                            wasUpdated = true;
                        }
                    }

                    // Check for new messages within messages
                    foreach(var logItem in itemsToUpdate.Messages)
                    {
                        // If the current child message count is actually a negative number
                        // it means we can't log any new child messages because we've run up
                        // against the max messages per execution limit.
                        var currentChildMessageCount = logItem.CurrentChildMessageCount.GetValueOrDefault();
                        // Both ids are needed to find the parent message, and a negative count
                        // means the limit has been reached, as explained above.
                        if(logItem.ExecutionId != null &&
                           logItem.MessageId != null &&
                           currentChildMessageCount >= 0)
                        {
                            timeLastUpdated = logItem.GetLastUpdatedDateTime();
                            foreach(var message in reader.GetMessages(logItem.ExecutionId.Value, logItem.MessageId, currentChildMessageCount, messageBatchSize, timeLastUpdated))
                            {
                                var messageGroup = message as MessageGroup;
                                var newMessage = messageGroup == null ? new NewMessage(message) : new NewMessageGroup(messageGroup);
                                newMessage.ParentRowId = logItem.RowId;
                                newMessage.ParentItemId = logItem.ActionId;
                                logUpdates.Messages.Add(newMessage);
                                wasUpdated = true;
                            }
                        }
                    }

                    // The build state is only read when nothing new was found, so the viewer stops
                    // polling only after it has received every remaining entry.
                    if(!wasUpdated)
                    {
                        // If there was no update found... check if the build has finished
                        var buildDto = _buildManager.GetBuildById(buildId, false, true);
                        logUpdates.BuildFinished = buildDto.State.IsFinished();
                    }

                    return logUpdates;
                }
                catch(ResourceNotFoundException)
                {
                    // The build hasn't started working yet
                    return new LogUpdatesDTO();
                }
                finally
                {
                    _logSessionManager.CloseSession(session);
                }
            }
            catch(Exception ex)
            {
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Build Log Service", "An error occurred while getting the latest updates to the build log for build {0}. Details: {1}",
                        buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        private void StartGeneratingLogFile(string workspaceFolder)
        {
            // The two-minute limit is passed into Export; a walk that runs out of time returns
            // false and the export is marked Abandoned, leaving a partial text file on disk.
            var timeout = TimeSpan.FromMinutes(2);

            // LongRunning asks the scheduler for a dedicated thread so a slow export does not hold
            // a pool thread; the workspace folder is passed as task state so the continuation can
            // read it back from AsyncState.
            Task.Factory.StartNew(f =>
                {
                    var folderToLog = (string)f;
                    var result = Export(folderToLog, timeout);
                    // Abandoned is recorded here, and the continuation that runs afterwards keeps
                    // it.
                    if(!result)
                        _logSessionManager.CompleteLogExport(workspaceFolder, LogFileStatus.GenerationTimedOut);
                },
                workspaceFolder,
                TaskCreationOptions.LongRunning).
                ContinueWith(OnLogWriteComplete, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Runs synchronously after the export task ends, on either outcome. A fault marks the
        /// export Failed; a timed-out export stays Abandoned; any other ending marks it Ready.
        /// </summary>
        private void OnLogWriteComplete(Task task)
        {
            var workspaceFolder = (string)task.AsyncState;

            // Exception can be null on a faulted task only in theory, so the message falls back to
            // fixed text instead of dereferencing it.
            if(task.IsFaulted || task.Exception != null)
            {
                _logSessionManager.CompleteLogExport(workspaceFolder, LogFileStatus.GenerationErrored);
                _log.Warning("Log Service", "Unexpected error while generating log file in folder {0}. Message: {1}", workspaceFolder, task.Exception?.Message ?? "Task is faulted.");
                return;
            }

            if(_logSessionManager.GetLogExportStatus(workspaceFolder) == LogFileStatus.GenerationTimedOut)
                return;

            _logSessionManager.CompleteLogExport(workspaceFolder, LogFileStatus.Exists);
        }

        /// <summary>
        /// Generates the log file for a build.
        /// </summary>
        /// <param name="buildId">The id of the build to generate the log file for.</param>
        /// <param name="regenerateIfErrored">
        ///     If TRUE, the log file generation can set off even if the log export status indicates
        ///     an error with the log file. If FALSE, a failed or abandoned export is not restarted.
        /// </param>
        /// <returns>
        ///     Returns the name of the <see cref="LogFileStatus"/> when the generation was not started
        ///     (<see cref="LogFileStatus.Generating"/>, <see cref="LogFileStatus.GenerationErrored"/> or <see cref="LogFileStatus.GenerationTimedOut"/>);
        ///     otherwise an empty string, indicating the log file generation has been set off.
        /// </returns>
        public string GenerateLogFile(int buildId, bool regenerateIfErrored = false)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);

                if(build.Workspace is null)
                    throw new ResourceNotFoundException("The build workspace is not defined");

                var workspaceFolder = build.Workspace.LocalLocation;

                // Has the request to generate the log file already happened?
                var logExportStatus = _logSessionManager.GetLogExportStatus(workspaceFolder);
                if(logExportStatus == LogFileStatus.DatabaseMissing)
                    throw new ResourceNotFoundException("The log file database is missing");

                // Working means an export is already running. Failed and Abandoned are reported
                // back instead of being restarted unless the caller asks for regeneration; a Ready
                // export is always regenerated.
                if(logExportStatus == LogFileStatus.Generating ||
                   (!regenerateIfErrored && (logExportStatus == LogFileStatus.GenerationErrored || logExportStatus == LogFileStatus.GenerationTimedOut)))
                    return logExportStatus.ToString();

                // Request the start
                if(!_logSessionManager.StartLogExport(workspaceFolder))
                    return LogFileStatus.Generating.ToString();

                // Start the long-running process
                StartGeneratingLogFile(workspaceFolder);
                // An empty string tells the caller the background export has been set off; any
                // other value is the name of the status that prevented it.
                return string.Empty;
            }
            catch(Exception ex)
            {
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Build Log Service", "An error occurred while generating the build log file build {0}. Details: {1}",
                        buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Check if the log database exists for a build.
        /// </summary>
        /// <param name="buildId">The id of the build to check the log database for.</param>
        /// <returns>The <see cref="LogDatabaseStatus"/> associated with the given build.</returns>
        public LogDatabaseStatus CheckLogDataBase(int buildId)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);
                if(build.Workspace is null)
                    return LogDatabaseStatus.Missing;

                var workspaceFolder = build.Workspace.LocalLocation;
                // The current database path is checked before the legacy one, so a workspace
                // holding both reports Current.
                if(File.Exists(_logSessionManager.GetFilePath<SQLiteLogReaderSession>(workspaceFolder)))
                    return LogDatabaseStatus.Exists;
                
                if (File.Exists(_logSessionManager.GetLegacyFilePath<SQLiteLogReaderSession>(workspaceFolder)))
                    return LogDatabaseStatus.Legacy;

                return LogDatabaseStatus.Missing;
            }
            catch(Exception ex)
            {
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Build Log Service", "An error occurred checking the status of the build log database for build {0}. Details: {1}",
                        buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Check if the current log text file exists for a build.
        /// </summary>
        /// <param name="buildId">The id of the build to check the log file for.</param>
        /// <returns>The <see cref="LogFileStatus"/> associated with the given build, and the size of the log file in bytes.</returns>
        public (LogFileStatus status, long size) CheckLogFile(int buildId)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);
                // A null build or workspace passes a null folder through, leaving the session
                // manager to decide the status.
                var logStatus = _logSessionManager.CheckLogFile(build?.Workspace?.LocalLocation, out var messageCount);
                return (logStatus, messageCount);
            }
            catch(Exception ex)
            {
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Build Log Service", "An error occurred checking the status of the build log file for build {0}. Details: {1}",
                        buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Exports the log file. This is long running, and should be a background task.
        /// </summary>
        /// <param name="workspaceFolder">The workspace folder containing the log.</param>
        /// <param name="timeout">The total run time before timing out. If timed out, there will be a partially generated log file.</param>
        /// <returns>
        ///     Returns TRUE if the export ran it's full course; otherwise FALSE, indicating the
        ///     log file was truncated due to a timeout.
        /// </returns>
        private bool Export(string workspaceFolder, TimeSpan timeout)
        {
            ILogReaderSession logReader = null;
            TextLogWriterSession logWriter = null;

            try
            {
                // Delete the file if it exists
                var logFile = _logSessionManager.GetFilePath<TextLogWriterSession>(workspaceFolder);
                // The old text file is removed first so a partial or earlier export is never
                // appended to.
                if(File.Exists(logFile))
                    File.Delete(logFile);

                // Create a new file, and get some streams to access them
                logReader = _logSessionManager.OpenSessionForReading(workspaceFolder);
                logWriter = _logSessionManager.GetAvailableSession<TextLogWriterSession>(workspaceFolder, false);

                // Set up and walk the log file
                var logExportor = new LogExportor(logWriter.FileStream);
                // Walk returns false when the timeout ends the walk early; the file then holds
                // only the part written so far.
                return logReader.Walk(logExportor, timeout);
            }
            finally
            {
                // If you don't dispose this, everything blocks
                _logSessionManager.CloseSession(logReader);
                // Both sessions are closed even if opening or walking fails, and a null session is
                // passed when opening never got that far.
                _logSessionManager.CloseSession(logWriter);
            }
        }

        /// <summary>
        /// Gets details for the log file for a build.
        /// </summary>
        /// <param name="buildId">The id of the build.</param>
        /// <returns>The log file details.</returns>
        public (string localLogFilename, long lengthInBytes, string exportFilename) GetLogFileDetails(int buildId)
        {
            try
            {
                var build = _buildManager.GetBuildById(buildId, true, true);

                if(build.Workspace is null)
                    throw new ResourceNotFoundException("The build workspace is not defined");

                // Version, project and configuration names can contain characters that are not
                // valid in a file name, so those are replaced with underscores.
                var exportFilename = PathUtilities.Escape(
                    $"Log for build {build.Version} ({build.Configuration.Project.Name} - " +
                    $"{build.Configuration.Name}).txt", "_");

                var workspaceFolder = build.Workspace.LocalLocation;

                var localFilename = _logSessionManager.GetFilePath<TextLogWriterSession>(workspaceFolder);
                // The current text file path takes precedence; the legacy path is tried only when
                // no current file exists.
                if(!File.Exists(localFilename))
                    localFilename = _logSessionManager.GetLegacyFilePath<TextLogWriterSession>(workspaceFolder);
                if(!File.Exists(localFilename))
                {
                    // The export status is added to the message so the caller can tell an export
                    // that is still running or failed apart from one that never started.
                    var logFileStatus = CheckLogFile(buildId).status;
                    throw new ResourceNotFoundException($"The build log file '{localFilename}' does not exist. Log file status is: {logFileStatus}");
                }

                var length = new FileInfo(localFilename).Length;
                return (localFilename, length, exportFilename);
            }
            catch(Exception ex)
            {
                if(!(ex is ContinuaExpectedException))
                    _log.Error("Build Log Service", "An error occurred while getting details of the build log file for build {0}. Details: {1}",
                        buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// Gets the text of the log file for a build; it must have been generated first.
        /// </summary>
        /// <param name="buildId">The id of the build.</param>
        /// <returns>The contents of the log file.</returns>
        public string GetLogFileContents(int buildId)
        {
            var localLogFilename = GetLogFileDetails(buildId).localLogFilename;
            try
            {
                return File.ReadAllText(localLogFilename);
            }
            catch(Exception ex)
            {
                _log.Error("Build Log Service", "An error occurred while reading the build log file for build {0}. Details: {1}",
                    buildId, ex.ToDetailedString());

                throw ex.AsFault();
            }
        }

        /// <summary>
        /// The server writes no plug-in log file for a build, so there is none to return.
        /// </summary>
        /// <param name="buildId">The id of the build.</param>
        public string GetPluginLogFileContents(int buildId)
        {
            throw new ResourceNotFoundException($"No plug-in log file is kept for build {buildId}.").AsFault();
        }
        #endregion
    }
}
