/*
 * Records a build's stage, action, execution and message events through log writer sessions. Each
 * session is opened from the workspace folder for one operation and closed again when that
 * operation ends. Actions, executions and open message groups are tracked on stacks, so begin and
 * complete calls are expected to nest; a mismatch is written as a debug entry rather than thrown.
 * Messages wait in a queue until ProcessPending flushes them in batches. The flush gives each
 * message its parent group, optionally masks secure variable values, and appends the batch to the
 * innermost execution. Writing failures go to the application logger as warnings or errors and are
 * not passed on to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Continua.Modules.Builds.Common;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Variables;
using Continua.Stepping.Common;

namespace Continua.Modules.Builds.Logging
{
    public class BuildLogWriter : ISteppingLog
    {
        /// <summary>
        /// Source name passed with every entry this class writes to the application logger.
        /// </summary>
        private const string Logger = "Build Log Writer";
        private readonly string _workspaceFolder;
        /// <summary>
        /// Set by SetStage. Its Id is used for actions and metrics, and the stage itself is passed
        /// when the stage ends.
        /// </summary>
        private Stage _executingStage;
        /// <summary>
        /// Variables of the current stage's build, used to mask secure values in flushed messages.
        /// It is null when there is no stage or no build.
        /// </summary>
        private VariableNamespace _variableNamespace;
        /// <summary>
        /// The top entry becomes the parent of the next action that begins. OnActionComplete pops
        /// only when the top entry's id matches the action being completed.
        /// </summary>
        private readonly Stack<LogAction> _executingActions;
        /// <summary>
        /// Each flushed batch is appended to the top execution, and the top entry is recorded as
        /// the parent of a new execution.
        /// </summary>
        private readonly Stack<Execution> _executingExecutions;
        /// <summary>
        /// Groups whose Begin message has been flushed but whose End has not. The top entry
        /// supplies ParentId for messages as they are flushed.
        /// </summary>
        private readonly Stack<MessageGroup> _beginMessageGroups;
        /// <summary>
        /// Filled by OnMessage and drained by ProcessPending in first-in, first-out order.
        /// </summary>
        private readonly Queue<Message> _pending;
        /// <summary>
        /// OnMessage flushes when the queue holds at least this many messages, so the 100th queued
        /// message triggers a write.
        /// </summary>
        private const int _messageQueueBatchSize = 100;
        private readonly ILogSessionManager _logSessionManager;
        private readonly ILogger _log;

        public BuildLogWriter(string workspaceFolder, ILogSessionManager logSessionManager, ILogger log)
        {
            _logSessionManager = logSessionManager;
            _workspaceFolder = workspaceFolder;
            _log = log;

            _executingActions = new Stack<LogAction>();
            _executingExecutions = new Stack<Execution>();
            _beginMessageGroups = new Stack<MessageGroup>();
            _pending = new Queue<Message>();
            _buildLogMessageSecurer = new LogMessageMasker(log);
        }

        //Build log message text should be searched for matches to secure variable values if this returns true
        public bool MaskSecureVariables { get; set; }

        /// <summary>
        /// Opens a new session on every call. Each caller closes it through the session manager in
        /// a finally block.
        /// </summary>
        private ILogWriterSession GetLogWriterSession() => _logSessionManager.OpenSessionForWriting(_workspaceFolder);

        /// <summary>
        /// With checkFileExists set, returns null when no session file exists for reading, and
        /// callers then skip the read. Without it, opens the session unconditionally.
        /// </summary>
        private ILogReaderSession GetLogReaderSession(bool checkFileExists)
        {
            ILogReaderSession logReader = null;
            if (!checkFileExists || _logSessionManager.SessionFileExistsForReading(_workspaceFolder))
            {
                logReader = _logSessionManager.OpenSessionForReading(_workspaceFolder);
            }
            return logReader;
        }

        /// <summary>
        /// Runs one write in its own session. A LoggingException is logged as a warning, and any
        /// other exception is logged as an error prefixed with errorMessage; neither reaches the
        /// caller. The session is closed even if the action throws. If opening the session throws,
        /// there is nothing to close.
        /// </summary>
        private void ExecuteWithBuildLogging(Action<ILogWriterSession> action, string errorMessage)
        {
            ILogWriterSession log = null;
            try
            {
                log = GetLogWriterSession();
                action(log);
            }
            catch (LoggingException loggingException)
            {
                _log.Warning(Logger, loggingException.Message);
            }
            catch (Exception e)
            {
                _log.Error(Logger, errorMessage + ": {0}", e.ToDetailedString());
            }
            finally
            {
                if (log != null)
                    _logSessionManager.CloseSession(log);
            }
        }

        /// <summary>
        /// Marks every stage that the stored log reports as unfinished as stopped, with the current
        /// UTC time as its finish. The writer is opened before the existence check, so the finally
        /// block closes it even when the method returns early because no log file exists. Errors
        /// are logged and not rethrown.
        /// </summary>
        private void EndUnfinishedStages()
        {
            ILogReaderSession reader = null;
            ILogWriterSession writer = null;
            try
            {
                writer = GetLogWriterSession();
                reader = GetLogReaderSession(true);
                if (reader == null)
                    return;

                var unfinishedStages = reader.GetStages(true);

                foreach (var unfinishedStage in unfinishedStages)
                {
                    // A minimal Stage rebuilt from the stored record. It carries only the stage
                    // id, the definition id and the original start time.
                    var stage = new Stage(null, new StageDefinition()) {Id = unfinishedStage.Id, StageDefinition = {Id = unfinishedStage.DefinitionId}, Started = unfinishedStage.Started, Finished = DateTime.UtcNow};
                    writer.EndStage(stage, BuildState.StageStopped);
                }
            }
            catch (LoggingException loggingException)
            {
                _log.Warning(Logger, loggingException.Message);
            }
            catch (Exception e)
            {
                _log.Error(Logger, e.Message);
            }
            finally
            {
                if (reader != null)
                    _logSessionManager.CloseSession(reader);
                if (writer != null)
                    _logSessionManager.CloseSession(writer);
            }
        }

        public void OnBuildComplete()
        {
            EndUnfinishedStages();
        }

        /// <summary>
        /// Static, so these counters are shared by every instance. They are reset when a stage
        /// begins, increased after each successful AppendMessages, and reported when the stage
        /// completes.
        /// </summary>
        private static long _messageSaveDurationInTicks;
        private static long _numberOfMessages;

        public void OnStageBegin(Stage stage)
        {
            // The reset comes first so the report written at stage completion covers only this
            // stage's messages.
            _messageSaveDurationInTicks = 0;
            _numberOfMessages = 0;

            // Any stage still open in the stored log is closed as stopped before the new stage's
            // begin record is written.
            EndUnfinishedStages();

            SetStage(stage);
            ExecuteWithBuildLogging(log =>
                                    {
                                        if (log != null)
                                            log.BeginStage(stage);
                                    }, "An unexpected error occurred while logging the start of a build stage");
        }

        private void SetStage(Stage stage)
        {
            _executingStage = stage;
            _variableNamespace = _executingStage?.Build?.Variables;
        }

        /// <summary>
        /// Restores the current stage without writing a begin record or closing unfinished stages.
        /// </summary>
        public void OnResumeStage(Stage stage)
        {
            SetStage(stage);
        }

        public void OnStageComplete(BuildState state)
        {
            ExecuteWithBuildLogging(log =>
                                    {
                                        if (log != null)
                                            log.EndStage(_executingStage, state);
                                        var timeTakenInMilliseconds = TimeSpan.FromTicks(_messageSaveDurationInTicks).ToHumanizedSummary();
                                        // The average uses integer tick division, and the zero
                                        // check avoids dividing by zero. For example, 2,000,000
                                        // ticks over 400 messages gives 5,000 ticks per message,
                                        // which TimeSpan reports as 0.5 ms.
                                        var messageCreationRate = _numberOfMessages == 0
                                                                      ? 0d
                                                                      : TimeSpan.FromTicks(_messageSaveDurationInTicks / _numberOfMessages)
                                                                                .TotalMilliseconds;
                                        var loggingMessageInformation =
                                            $"Time taken to store {_numberOfMessages} messages was {timeTakenInMilliseconds}. An average of {messageCreationRate}ms.";
                                        _log.Information(Logger, loggingMessageInformation);
                                    }, "An unexpected error occurred while logging the completion of a build stage");

            // Runs after the write, so the end record above still sees the stage. Afterwards,
            // metrics and actions written before the next stage begins find no current stage.
            SetStage(null);
        }

        public Guid ExecutionId { get; }

        public void OnActionBegin(LogAction action)
        {
            // The parent is read before the push, so the new action is recorded under the action
            // that was innermost until now. The push happens even if the write below fails.
            LogAction parent = _executingActions.Count > 0 ? _executingActions.Peek() : null;
            _executingActions.Push(action);

            ExecuteWithBuildLogging(log =>
                                    {
                                        if (log != null)
                                            log.BeginAction(_executingStage.Id, parent, action);
                                    }, "An unexpected error occurred while logging the start of a build action");
        }

        /// <summary>
        /// Queued messages are flushed first, while the action's execution is still on top of the
        /// stack. If groups are still open, the top execution is completed, which writes End
        /// markers and also pops that execution. On an empty stack, Peek throws and the exception
        /// is caught and logged. The group stack is then cleared in every case. The action is
        /// popped only when it is the top entry; otherwise the stack is left unchanged. The end
        /// record is written either way.
        /// </summary>
        public void OnActionComplete(LogAction action)
        {
            if (_executingActions.Count == 0)
                _log.Debug(Logger, "Action complete called when no actions are currently executing. Action was '{0}' ({1}).", action.Name, action.Id);

            ProcessPending();

            if (_beginMessageGroups.Count > 0)
            {
                _log.Debug(Logger, "Action '{0}' completed while not all message groups had been closed.", action.Name);
                try
                {
                    Execution execution = _executingExecutions.Peek();
                    if (execution != null)
                        OnExecutionComplete(action, execution);
                }
                catch (LoggingException loggingException)
                {
                    _log.Warning(Logger, loggingException.Message);
                }
                catch (Exception e)
                {
                    _log.Warning(Logger, "An unexpected error occurred while ending message groups before logging completion of a build action: {0}", e.ToDetailedString());
                }

                _beginMessageGroups.Clear();
            }

            LogAction executingAction = _executingActions.Count > 0 ? _executingActions.Peek() : null;
            if (executingAction == null)
                _log.Debug(Logger, "Action complete called with action '{0}' ({1}) but there is no currently executing action.", action.Name, action.Id);
            else if (executingAction.Id != action.Id)
                _log.Debug(Logger, "Action complete called with action '{0}' ({1}) but the currently executing action is '{2}' ({3}).", action.Name, action.Id, executingAction.Name, executingAction.Id);
            else
                _executingActions.Pop();

            ExecuteWithBuildLogging(log =>
                                    {
                                        if (log != null)
                                            log.EndAction(action);
                                    }, "An unexpected error occurred while logging the completion of a build action");
        }

        /// <summary>
        /// Flushes the parent's queued messages before the child begins, so they are appended to
        /// the execution that is on top at this point.
        /// </summary>
        public void OnFirstChildActionBegin(LogAction action)
        {
            ProcessPending();
        }

        /// <summary>
        /// The execution is pushed before the no-action check. The stack therefore grows even when
        /// no begin record is written, and the matching OnExecutionComplete still has an entry to
        /// pop. The parent is the previous top entry, or null.
        /// </summary>
        public void OnExecutionBegin(LogAction action, Execution execution)
        {
            Execution parentExecution = _executingExecutions.Count == 0 ? null : _executingExecutions.Peek();
            _executingExecutions.Push(execution);

            if (_executingActions.Count == 0)
            {
                _log.Debug(Logger, "Execution begin called when no actions has begun. Execution {0}.", execution.Id);
                return;
            }

            LogAction currentAction = _executingActions.Peek();
            if (currentAction != null && currentAction.Id != action.Id)
                _log.Debug(Logger, "Execution begin called with action '{0}' ({1}), execution {2}, but the current action is '{3}' ({4}).", action.Name, action.Id, execution.Id, currentAction.Name, currentAction.Id);

            ExecuteWithBuildLogging(log =>
                                    {
                                        if (log != null)
                                            log.BeginExecution(action, execution, parentExecution);
                                    }, "An unexpected error occurred while logging the start of a build action execution");
        }

        /// <summary>
        /// Flushes queued messages, then closes leftover groups and writes the execution's end
        /// record, all in one session. The top execution is popped whether or not its id matches
        /// the given execution.
        /// </summary>
        public void OnExecutionComplete(LogAction action, Execution execution)
        {
            if (_executingExecutions.Count == 0)
                _log.Debug(Logger, "Execution complete called when no action executions are currently executing. Action was '{0}' ({1}), execution {2}.", action.Name, action.Id, execution.Id);

            ProcessPending();

            ILogWriterSession log = null;
            try
            {
                log = GetLogWriterSession();
                var messages = new List<Message>();
                // Every open group gets an End marker, and each pass sends only its own marker.
                while (_beginMessageGroups.Count > 0)
                {
                    // The debug note is written once, on the outermost leftover group.
                    if (_beginMessageGroups.Count == 1)
                        _log.Debug(Logger, "Execution '{0}' of action '{1}' completed while not all message groups had been closed.", execution.Iteration, action.Name);
                    MessageGroup group = _beginMessageGroups.Pop();
                    group.GroupType = MessageGroupType.End;
                    messages.Add(group);

                    if (log != null)
                    {
                        // Each End marker is sent in its own call, and the time it takes is added
                        // to the stage's static counters.
                        var timerForMessages = Stopwatch.StartNew();
                        log.AppendMessages(execution, messages);
                        _numberOfMessages += messages.Count;
                        _messageSaveDurationInTicks += timerForMessages.ElapsedTicks;
                    }
                    messages.Clear();
                }
            }
            catch (LoggingException loggingException)
            {
                _log.Warning(Logger, loggingException.Message);
            }
            catch (Exception e)
            {
                _log.Warning(Logger, "An unexpected error occurred while ending message groups before logging completion of a build action execution: {0}", e.ToDetailedString());
            }

            // Groups left open because an append threw are dropped so they cannot become the
            // parent of later messages.
            if (_beginMessageGroups.Count > 0)
                _beginMessageGroups.Clear();

            Execution currentExecution = _executingExecutions.Count > 0 ? _executingExecutions.Pop() : null;
            if (currentExecution != null && currentExecution.Id != execution.Id)
                _log.Debug(Logger, "Execution complete called with action '{0}' ({1}), execution {2}, but the current execution is {3}.", action.Name, action.Id, execution.Id, currentExecution.Id);

            try
            {
                if (log != null)
                    log.EndExecution(execution);
            }
            catch (LoggingException loggingException)
            {
                _log.Warning(Logger, loggingException.Message);
            }
            catch (Exception e)
            {
                _log.Error(Logger, "An unexpected error occurred while logging completion of a build action execution: {0}", e.ToDetailedString());
            }
            finally
            {
                if (log != null)
                    _logSessionManager.CloseSession(log);
            }
        }

        /// <summary>
        /// Drains the whole queue in batches. A batch ends right after a Begin group, so that group
        /// is pushed before the next message reads its parent. An End group pops its Begin, and its
        /// ParentId is then reset to the enclosing group. For example, the queue [A, Begin G, B,
        /// End G, C] with no open group gives the batch [A, G] with no parents, then the batch [B
        /// under G, End G with no parent, C with no parent]. Messages are dequeued even when the
        /// session is null or no execution is running, and in that case they are discarded. Each
        /// batch has its own catch, so one failed append does not stop the later batches. A failure
        /// to open the session reaches the caller.
        /// </summary>
        public void ProcessPending()
        {
            ILogWriterSession log = null;
            try
            {
                log = GetLogWriterSession();
                while (_pending.Count > 0)
                {
                    var messages = new List<Message>();
                    while (_pending.Count > 0)
                    {
                        Message message = _pending.Dequeue();
                        // A Begin group gets the enclosing group as its parent here, before it is
                        // pushed.
                        MessageGroup parent = _beginMessageGroups.Count > 0 ? _beginMessageGroups.Peek() : null;
                        message.ParentId = parent?.Id;

                        // Masking happens only when the writer-wide switch and the message's own
                        // flag are both set.
                        if (MaskSecureVariables && message.CheckForSensitiveVariableMatches)
                        {
                            _buildLogMessageSecurer.MaskTextMatchingSecureVariableValues(message, _variableNamespace);
                        }
                        messages.Add(message);

                        var group = message as MessageGroup;
                        if (group != null)
                        {
                            if (group.GroupType == MessageGroupType.Begin)
                            {
                                _beginMessageGroups.Push(group);
                                break;
                            }

                            if (_beginMessageGroups.Count > 0)
                                _beginMessageGroups.Pop();
                            parent = _beginMessageGroups.Count > 0 ? _beginMessageGroups.Peek() : null;
                            message.ParentId = parent?.Id;
                        }
                    }

                    try
                    {
                        if (log != null)
                        {
                            if (_executingExecutions.Count > 0)
                            {
                                Execution executing = _executingExecutions.Peek();
                                var messageSavingTimer = Stopwatch.StartNew();
                                log.AppendMessages(executing, messages);
                                _numberOfMessages += messages.Count;
                                long elapsedTicks = messageSavingTimer.ElapsedTicks;
                                _messageSaveDurationInTicks += elapsedTicks;
                            }
                            else
                                _log.Debug(Logger, "Attempted to log messages when no execution is running.");
                        }
                    }
                    catch (LoggingException loggingException)
                    {
                        _log.Warning(Logger, loggingException.Message);
                    }
                    catch (Exception e)
                    {
                        _log.Error(Logger, "An unexpected error occurred while logging a build action message: {0}", e.ToDetailedString());
                    }
                }
            }
            finally
            {
                if (log != null)
                    _logSessionManager.CloseSession(log);
            }
        }

        /// <summary>
        /// Queues one message and flushes the queue when processImmediately is set, when the
        /// message is a Begin group, or when the queue reaches the batch size. Unless
        /// beforeExecution is set, a missing action or execution is replaced by a placeholder so
        /// the message has an execution to attach to. With beforeExecution set, the message simply
        /// waits in the queue.
        /// </summary>
        public void OnMessage(Message message, bool beforeExecution = false, MessageLocationType location = MessageLocationType.After, bool processImmediately = false)
        {
            LogAction leaf = null;
            Execution endOfExecution = null;

            if (!beforeExecution)
            {
                if (_executingActions.Count == 0)
                {
                    // The placeholder action is named after the message type, for example "warning
                    // message" for a warning.
                    leaf = new LogAction(message.MessageType == MessageStatusType.Error
                                             ? "error message"
                                             : message.MessageType == MessageStatusType.Warning
                                                 ? "warning message"
                                                 : "information message", $"{message.MessageType}");
                    OnActionBegin(leaf);
                    _log.Debug(Logger, "Message received when no action was actually executing, message was '{0}'. Message type was '{1}'.", message.Text, message.MessageType);
                }

                if (_executingExecutions.Count == 0)
                {
                    endOfExecution = new Execution(Guid.NewGuid());
                    endOfExecution.Begin(1);

                    // The top entry is either the action already running or the placeholder pushed
                    // just above.
                    OnExecutionBegin(_executingActions.Peek(), endOfExecution);
                    _log.Debug(Logger, "Message received when no action execution was actually executing, message was '{0}'. Message type was '{1}'.", message.Text, message.MessageType);
                }
            }

            try
            {
                _pending.Enqueue(message);

                try
                {
                    var group = message as MessageGroup;
                    // A Begin group is flushed at once, so it is on the group stack before any
                    // later message is queued and flushed.
                    if ((processImmediately || (group?.GroupType == MessageGroupType.Begin) || (_pending.Count >= _messageQueueBatchSize)))
                    {
                        ProcessPending();
                    }
                }
                catch (LoggingException loggingEx)
                {
                    _log.Warning(Logger, loggingEx.Message);
                }
                catch (Exception e)
                {
                    _log.Error(Logger, "An unexpected error occurred while logging a build message: {0}", e.ToDetailedString());
                }
            }
            finally
            {
                // Placeholders end in the reverse order of their beginning: execution first, then
                // action. Completing them also flushes the queued message. The execution's result
                // follows the message type: Error gives Failure, Warning gives Warning, and
                // anything else gives Success.
                if (endOfExecution != null)
                {
                    SteppingActionResult result = message.MessageType == MessageStatusType.Error ? SteppingActionResult.Failure : message.MessageType == MessageStatusType.Warning ? SteppingActionResult.Warning : SteppingActionResult.Success;
                    endOfExecution.End(result);
                    OnExecutionComplete(_executingActions.Peek(), endOfExecution);
                }
                if (leaf != null)
                    OnActionComplete(leaf);
            }
        }

        #region Metrics

        /// <summary>
        /// Appends one metric to the current stage. With no current stage, reading its Id throws,
        /// and ExecuteWithBuildLogging logs that as an error.
        /// </summary>
        public void OnMetric(Metric metric)
        {
            ExecuteWithBuildLogging(log =>
                                    {
                                        if (log != null)
                                            log.AppendMetrics(_executingStage.Id, new List<Metric> {metric});
                                    }, "An unexpected error occurred while logging metric details");
        }

        /// <summary>
        /// Built in the constructor with the application logger and used only by ProcessPending.
        /// </summary>
        private readonly LogMessageMasker _buildLogMessageSecurer;

        #endregion
    }
}
