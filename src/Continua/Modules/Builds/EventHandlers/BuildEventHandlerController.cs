/*
 * Runs the build event handlers configured on a build's configuration version when a build event
 * fires, and keeps track of executions still running so they can be cancelled.
 * RunBuildEventHandlers narrows the handlers to those that are enabled and match both the event
 * and the result, orders them by RunOrder, optionally opens a log section, and passes each one to
 * ExecuteBuildEventHandler. That method checks the handler's conditions, then either runs it
 * inline or queues it on a shared task factory limited to 20 concurrent tasks. Each execution is
 * registered under a fresh Guid in a static, lock-guarded dictionary and removed when it finishes;
 * StopBuildEventHandlers and OnApplicationStopping cancel executions through that dictionary. A
 * small in-memory JSON cache, keyed by handler, build and key, lets handlers keep data between
 * calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Continua.API.PlugIns;
using Continua.Core.Entities;
using Continua.Modules.Builds.API.EventHandlers;
using Continua.Modules.Builds.API.EventHandlers.Arguments;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers.Arguments;
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Modules.Builds.EventHandlers.Interfaces;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.Querying;
using Continua.Modules.Builds.Variables;
using Continua.Querying;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Shared.Utils.Threading;
using Continua.Stepping.Common;
using Continua.Stepping.Expressions;
using Continua.Stepping.Variables.Descriptors;

namespace Continua.Modules.Builds.EventHandlers
{
    public class BuildEventHandlerController : IStoppableSingleton, IBuildEventHandlerController
    {
        /// <summary>
        /// Static lock that guards every read and write of the static _runningBuildEventHandlers
        /// dictionary, so it also serialises access across controller instances.
        /// </summary>
        private static readonly object _runningBuildEventHandlersLock = new object();
        private readonly ISessionFactory _sessionFactory;
        private readonly ILogSessionManager _logSessionManager;
        private readonly IApplicationState _applicationState;
        private readonly IVariableController _variableController;
        private readonly ILogger _log;
        private readonly IServerInfo _serverInfo;

        /// <summary>
        /// Upper bound on how many queued (non-waiting) handler executions can run at once on
        /// _taskFactory.
        /// </summary>
        private const int _maxInitBuildEventHandlerThreads = 20;
        /// <summary>
        /// Shared factory for background handler executions; the constructor assigns it a
        /// LimitedConcurrencyLevelTaskScheduler built with _maxInitBuildEventHandlerThreads.
        /// </summary>
        private static TaskFactory _taskFactory;
        /// <summary>
        /// Maps a per-execution Guid to its run info. Entries are added in ExecuteBuildEventHandler
        /// and removed in RemoveRunningBuildEventHandler, and all access happens under
        /// _runningBuildEventHandlersLock.
        /// </summary>
        private static Dictionary<Guid, BuildEventHandlerRunInfo> _runningBuildEventHandlers;

        /// <summary>
        /// Pairs a build id with the cancellation source whose token is handed to one handler
        /// execution, so that StopBuildEventHandlers can cancel every execution belonging to a
        /// given build.
        /// </summary>
        private class BuildEventHandlerRunInfo : IDisposable
        {
            private CancellationTokenSource _cancellationTokenSource;

            public BuildEventHandlerRunInfo(int buildId, CancellationTokenSource cancellationTokenSource)
            {
                BuildId = buildId;
                _cancellationTokenSource = cancellationTokenSource;
            }

            public int BuildId { get; }

            public void Cancel()
            {
                // The null-conditional check makes Cancel a no-op once Dispose has cleared the
                // field, so a disposed token source is never cancelled.
                _cancellationTokenSource?.Cancel();
            }

            public void Dispose()
            {
                // Dispose clears the field after disposing, so a second Dispose, which can happen
                // when OnApplicationStopping runs before RemoveRunningBuildEventHandler, does
                // nothing.
                if (_cancellationTokenSource != null)
                {
                    _cancellationTokenSource.Dispose();
                    _cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// State object passed to TaskFactory.StartNew. The completion callback reads it back
        /// through Task.AsyncState to find the dictionary entry to remove and the text to log.
        /// </summary>
        private class BuildEventTaskInfo
        {
            public BuildEventTaskInfo(Guid buildEventHandlerExecutionId, string description)
            {
                BuildEventHandlerExecutionId = buildEventHandlerExecutionId;
                Description = description;
            }

            public Guid BuildEventHandlerExecutionId { get; }
            public string Description { get; }
        }

        public BuildEventHandlerController(ISessionFactory sessionFactory, ILogSessionManager logSessionManager, IApplicationState applicationState, ILogger log, IServerInfo serverInfo, IVariableController variableController)
        {
            _sessionFactory = sessionFactory;
            _logSessionManager = logSessionManager;
            _applicationState = applicationState;
            _log = log;
            _serverInfo = serverInfo;
            _variableController = variableController;
            // Both statics are assigned here, so each constructed controller starts with a fresh
            // 20-task scheduler and an empty running-handler table.
            _taskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(_maxInitBuildEventHandlerThreads));
            _runningBuildEventHandlers = new Dictionary<Guid, BuildEventHandlerRunInfo>();
            _buildEventHandlerDataCache = new ConcurrentDictionary<string, CachedValue>();
        }

        /// <summary>
        /// Opens a writer on the build's workspace local location. A missing build is logged and
        /// the ResourceNotFoundException is rethrown to the caller.
        /// </summary>
        private BuildLogWriter GetBuildLogWriter(ISession session, int buildId)
        {
            try
            {
                return new BuildLogWriter(session.Resolve<IBuildManager>(false).GetBuildById(buildId, false).Workspace.LocalLocation, _logSessionManager, _log);
            }
            catch (ResourceNotFoundException exception)
            {
                _log.Error("Build Event Build Controller", "Could not open build log writer. Details: {0}", exception.ToDetailedString());
                throw;
            }
        }

        /// <summary>
        /// Returns null when checkFileExists is true and no log session file exists for the build.
        /// Otherwise the opened session is returned, and the caller must close it through the log
        /// session manager.
        /// </summary>
        private static ILogReaderSession GetBuildLogSessionForReading(ISession session, ILogSessionManager logSessionManager, int buildId, bool checkFileExists)
        {
            ILogReaderSession logSession = null;
            var log = session.Resolve<ILogger>(false);
            try
            {
                var localLocation = session.Resolve<IBuildManager>(false).GetBuildById(buildId, false).Workspace.LocalLocation;
                if (!checkFileExists || logSessionManager.SessionFileExistsForReading(localLocation))
                {
                    logSession = logSessionManager.OpenSessionForReading(localLocation);
                }

                return logSession;
            }
            catch (ResourceNotFoundException exception)
            {
                log.Error("Build Event Build Controller", "Could not open SQLCE database for build log. Details: {0}", exception.ToDetailedString());
                throw;
            }
        }

        /// <summary>
        /// The returned result follows the loop below: it starts as Success and takes the first
        /// non-Success handler result, except that StopRequested overrides it and ends the loop.
        /// For example, handler results Success, Failure, Success give Failure, while Failure
        /// followed by StopRequested gives StopRequested. Every early return below gives Success
        /// because there is nothing to run.
        /// </summary>
        public Result RunBuildEventHandlers(BuildEventType buildEventType, BuildEventArgs buildEventArgs, BuildLogWriter logWriter = null)
        {
            var overallResult = Result.Success;
            var buildId = buildEventArgs.BuildId;

            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var buildManager = session.Resolve<IBuildManager>(false);
                var build = buildManager.GetBuildById(buildId);
                var project = build.Configuration.Project;
                var configurationVersion = build.ConfigurationVersion;
                
                //**********************************************************
                // Initial checks to see if work is needed in this method:
                if (configurationVersion.BuildEventHandlers.Count == 0)
                {
                    return Result.Success;
                }

                // Archived or disabled handlers are dropped before any event matching takes place.
                var enabledHandlers = configurationVersion.BuildEventHandlers.Where(eh => !eh.Archived && eh.Enabled).ToList();
                if (!enabledHandlers.Any())
                {
                    return Result.Success;
                }

                // A handler must first match the event type and arguments, and then the result
                // filter below, before it is run.
                var handlersForEvent = enabledHandlers.Where(eh => eh.HandlesEvent(buildEventType, buildEventArgs));
                if (!handlersForEvent.Any())
                {
                    return Result.Success;
                }

                // Handlers run in ascending RunOrder; because LINQ OrderBy is stable, handlers
                // with equal RunOrder keep their configured order.
                var handlersForResult = handlersForEvent.Where(eh => eh.HandlesResult(buildEventType, buildEventArgs)).OrderBy(beh => beh.RunOrder);
                if (!handlersForResult.Any())
                {
                    return Result.Success;
                }

                // If any single selected handler's plug-in asks for build messages, logging is
                // turned on for the whole run. A handler without a plug-in counts as not asking.
                var logBuildMessages = handlersForResult.Any(eh => eh.PlugIn?.CheckLogBuildMessages(buildEventType, buildEventArgs) ?? false);
                var logSessionManager = session.Resolve<ILogSessionManager>(false);
                // A writer supplied by the caller is reused; one is only opened here when logging
                // is needed and none was passed in.
                if (logBuildMessages && logWriter == null)
                {
                    logWriter = GetBuildLogWriter(session, buildId);
                }

                // A surrogate "Event Handlers" action groups this run's log entries and status
                // updates under one action.
                var buildAction = new LogAction(new SurrogateAction("Event Handlers", "Event Handlers"));
                var buildExecution = new Execution(Guid.NewGuid());
                Stage specialStage = null;
                if (logBuildMessages)
                {
                    // The execution is begun only when logging is on, and the finally block ends
                    // it with Success or Failure to match the overall result.
                    buildExecution.Begin(1);
                    // Events whose messages belong outside the build scope get their own special
                    // stage, which LogSpecialStage either begins or resumes; the finally block
                    // completes it.
                    if (buildEventType.MessageLocation != MessageLocationType.BuildScopedMessage)
                    {
                        specialStage = LogSpecialStage(session, buildEventType, logWriter!, buildEventArgs, build, project, configurationVersion, logSessionManager);
                    }
                    logWriter!.OnActionBegin(buildAction);
                    logWriter.OnExecutionBegin(buildAction, buildExecution);
                    logWriter.OnMessage(new Message(MessageStatusType.Information, "Executing event handlers for '{0}' build event", buildEventType.DisplayName), false, MessageLocationType.BuildScopedMessage, false);
                }

                try
                {
                    // Status is updated on the build itself and then on the surrogate action, so
                    // both show that handlers are running.
                    buildManager.UpdateStatus(build, build.State, "Executing build event handlers");
                    buildManager.UpdateStatus(buildId, buildAction, "Executing build event handlers");

                    var configurationVersionId = configurationVersion.Id;
                    // Handlers run one after another. A handler queued to a background task
                    // returns Success straight away, so it never affects the overall result.
                    foreach (var buildEventHandler in handlersForResult)
                    {
                        var result = ExecuteBuildEventHandler(session, configurationVersionId, buildEventType, buildEventArgs, logWriter, build, buildManager, logBuildMessages, buildAction, buildEventHandler);
                        // A stop request ends the loop, so no later handler in RunOrder is run.
                        if (result == Result.StopRequested)
                        {
                            _log.Debug("Build Event Handlers", "Stop requested while running event handlers for event {0}.", buildEventType);
                            overallResult = result;
                            break;
                        }

                        // Only the first non-Success result is kept; later failures do not replace
                        // it.
                        if (overallResult == Result.Success)
                        {
                            overallResult = result;
                        }
                    }
                }
                finally
                {
                    // A stop request takes priority over the result. For example, a Failure with
                    // no stop requested gives "Build failed while executing event handlers for 'X'
                    // build event".
                    var resultMessageString = (_applicationState.IsStopRequested ? "Build stopped while executing" : overallResult == Result.Success ? "Finished executing" : "Build failed while executing") + " event handlers for '" + buildEventType.DisplayName + "' build event";
                    if (logBuildMessages)
                    {
                        if (overallResult == Result.Success)
                        {
                            logWriter!.OnMessage(new Message(MessageStatusType.Success, resultMessageString, true), false, MessageLocationType.BuildScopedMessage, false);
                            buildExecution.End(SteppingActionResult.Success);
                        }
                        else
                        {
                            logWriter!.OnMessage(new Message(MessageStatusType.Error, resultMessageString, true), false, MessageLocationType.BuildScopedMessage, false);
                            buildExecution.End(SteppingActionResult.Failure);
                        }
                        logWriter.OnExecutionComplete(buildAction, buildExecution);
                        logWriter.OnActionComplete(buildAction);
                        // The special stage is completed only if LogSpecialStage created or
                        // resumed one, with a build state derived from the overall result.
                        if (specialStage != null)
                        {
                            var buildState = Build.GetBuildStateFromResult(overallResult);
                            logWriter.OnStageComplete(buildState);
                        }
                    }
                    // This final status update runs even when logging is off or a handler threw,
                    // so the action's status always records how the run ended.
                    buildManager.UpdateStatus(buildId, buildAction, resultMessageString, true);
                }
            }

            return overallResult;
        }

        /// <summary>
        /// Combines the triggering build's variable namespace with a runtime descriptor for the
        /// build and this server's host URL and name, for use in expanding condition expressions.
        /// </summary>
        private QueryExpansionEngine GetRunTimeQueryExpansionEngine(Build triggeringBuild)
        {
            //**********************************************************
            // Runtime Expansion query Setup

            //start with run time named expansions
            var variableNamespace = triggeringBuild.Variables;
            var runTimeDescriptor = RootDescriptorFactory.ForBuild(triggeringBuild, _serverInfo.HostUrl, _serverInfo.HostName);

            return new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(variableNamespace), runTimeDescriptor);
        }

        /// <summary>
        /// Returns true without evaluating anything when no conditions exist. Otherwise every
        /// expression is evaluated, with no short-circuit. On any failure it returns false, and the
        /// message holds only the failing conditions' messages; if all pass, the message holds all
        /// of their messages. For example, three conditions with one failing give false and that
        /// single failure message.
        /// </summary>
        private bool CheckEventConditions(BuildEventHandler buildEventHandler, Build currentBuild, out string conditionsMessage)
        {
            conditionsMessage = string.Empty;
            var expressions = buildEventHandler.BuildEventConditions;
            if (!expressions.Any())
            {
                return true; //there are no conditions defined so we automatically meet the conditions
            }

            _log.Debug("CheckEventConditions", "checking {0} conditions", expressions.Count);

            //**********************************************************
            // Runtime Expansion query Setup

            // We don't use GetRuntimeQueryExpansionEngineFromBuildUser method as it 
            // was causing issues when evaluating conditions where 'inherit' was mentioned in the expression.
            var runTimeEngine = GetRunTimeQueryExpansionEngine(currentBuild);

            //**********************************************************
            // Running through all expressions to determine if we met the conditions provided by the user

            var conditionsNotMet = new List<string>();
            var conditionsMet = new List<string>();

            // One evaluator over the runtime engine is reused for every expression of this
            // handler.
            var evaluator = new ExpressionEvaluator(runTimeEngine);

            foreach (var expression in expressions)
            {
                var conditionResult = evaluator.Evaluate(expression);
                if (!conditionResult.ConditionMet)
                {
                    conditionsNotMet.Add(conditionResult.FullMessage);
                    _log.Debug("CheckEventConditions", "Condition not met : {0}", conditionResult.FullMessage);
                }
                else
                {
                    conditionsMet.Add(conditionResult.FullMessage);
                    _log.Debug("CheckEventConditions", "Condition met : {0}", conditionResult.FullMessage);
                }
            }

            if (conditionsNotMet.Count > 0)
            {
                // A single failure is used as it is; several are joined with newlines.
                conditionsMessage = conditionsNotMet.Count == 1
                                        ? conditionsNotMet.First()
                                        : string.Join(Environment.NewLine, conditionsNotMet.Count != 0 ? conditionsNotMet : new List<string> { /* the 'else case' is not executed*/ string.Empty }); //since we know this can't happen, we tell analysis this case doesn't happen by adding an empty string in the "else" case.

                _log.Debug("CheckEventConditions", "Conditions not met, cannot trigger build");
                return false; // at least one of the conditions did not pass, we cant run the build.
            }

            if (conditionsMet.Count > 0)
            {
                if (!string.IsNullOrEmpty(conditionsMessage))
                {
                    conditionsMessage += Environment.NewLine;
                }

                // When every condition passed, their messages are joined the same way, one per
                // line.
                conditionsMessage += conditionsMet.Count() == 1
                                         ? conditionsMet.First()
                                         : string.Join(Environment.NewLine, conditionsMet.Count != 0 ? conditionsMet : new List<string> { /* the 'else case' is not executed*/ string.Empty }); //since we know this can't happen, we tell analysis this case doesn't happen by adding an empty string in the "else" case.
                _log.Debug("CheckEventConditions", "All conditions met, can trigger build");
            }

            return true;
        }

        /// <summary>
        /// Evaluates conditions, registers the execution, and then either runs the handler inline,
        /// when WaitForResult is true, or queues it in the background. Unmet conditions return
        /// Success, so they never fail the build. Only the inline path returns the handler's own
        /// result; the background path returns Success, and its errors are only logged.
        /// </summary>
        private Result ExecuteBuildEventHandler(ISession session, Guid configurationVersionId, BuildEventType buildEventType, BuildEventArgs buildEventArgs, BuildLogWriter logWriter, Build build, IBuildManager buildManager, bool logBuildMessages, LogAction buildAction, BuildEventHandler buildEventHandler)
        {
            var buildId = build.Id;

            var handlerDescription = $"handler '{buildEventHandler.Name}' for build event '{buildEventType}'";
            // Condition evaluation and its log message happen only for handlers that define
            // conditions.
            if (buildEventHandler.BuildEventConditions.Count > 0)
            {
                var conditionsMessage = string.Empty;
                var conditionsMet = CheckEventConditions(buildEventHandler, build, out conditionsMessage);
                var conditionMessage = conditionsMet
                                           ? $"Event conditions for {handlerDescription} were met:\n{conditionsMessage}"
                                           : $"Not executing {handlerDescription} as the event conditions were not met:\n{conditionsMessage}";

                if (logBuildMessages)
                {
                    // Unmet conditions are logged as a warning rather than an error, which matches
                    // the Success returned for them.
                    var condMsgStatus = conditionsMet ? MessageStatusType.Information : MessageStatusType.Warning;
                    logWriter!.OnMessage(new Message(condMsgStatus, conditionMessage, true), false, MessageLocationType.BuildScopedMessage, false);
                }
                buildManager.UpdateStatus(buildId, buildAction, conditionMessage);

                if (!conditionsMet)
                {
                    return Result.Success;
                }
            }

            var thisResult = buildEventArgs.CurrentResult;
            var currResult = Result.Success;

            // The token source is owned by the run info and is disposed when its entry is removed
            // from the dictionary.
            var beheTokenSource = new CancellationTokenSource();
            var buildEventHandlerExecutionId = Guid.NewGuid();
            var behInfo = new BuildEventHandlerRunInfo(buildId, beheTokenSource);
            // The execution is registered before either branch, so StopBuildEventHandlers can
            // cancel it even while it is still queued on the scheduler.
            lock (_runningBuildEventHandlersLock)
            {
                _runningBuildEventHandlers.Add(buildEventHandlerExecutionId, behInfo);
            }

            var buildEventHandlerId = buildEventHandler.Id;

            // The current result is passed to WaitForResult, which decides whether the caller
            // waits for this handler inline.
            if (buildEventHandler.WaitForResult(buildEventType, buildEventArgs, thisResult))
            {
                try
                {
                    // The context carries the caller's session, this controller and the
                    // cancellation token, so the handler can observe StopBuildEventHandlers.
                    var executionContext = new BuildEventHandlerExecutionContext(session, this, _variableController, configurationVersionId, buildEventHandlerId, buildId, beheTokenSource.Token, buildAction, logWriter);
                    if (logBuildMessages)
                    {
                        logWriter!.OnMessage(new Message(MessageStatusType.Information, "Executing {0}", handlerDescription), false, MessageLocationType.BuildScopedMessage, false);
                    }
                    buildManager.UpdateStatus(buildId, buildAction, $"Executing {handlerDescription}");
                    currResult = buildEventHandler.Execute(executionContext, buildEventType, buildEventArgs);
                }
                finally
                {
                    // Removal is in a finally block so the entry and its token source are released
                    // even if Execute throws; the exception still reaches RunBuildEventHandlers,
                    // whose finally writes the closing messages.
                    RemoveRunningBuildEventHandler(buildEventHandlerExecutionId);
                }
            }
            else
            {
                var buildEventTaskInfo = new BuildEventTaskInfo(buildEventHandlerExecutionId, handlerDescription);
                if (logBuildMessages)
                {
                    logWriter!.OnMessage(new Message(MessageStatusType.Information, "Executing {0} in new thread", handlerDescription), false, MessageLocationType.BuildScopedMessage, false);
                }
                buildManager.UpdateStatus(buildId, buildAction, $"Executing {handlerDescription}");

                //Capture the loop variables into non-mutating variables for the closure below
                var currentBuildEventType = buildEventType;
                var currentBuildEventHandler = buildEventHandler;
                var currentLogWriter = logWriter;

                // The work is queued on the limited scheduler, with the task info as state so the
                // completion callback can find the entry. The task opens its own system session
                // because the caller's session is disposed when RunBuildEventHandlers returns.
                // Execute's result is discarded, and the continuation runs whether the task
                // succeeds or faults.
                _taskFactory
                    .StartNew(x =>
                              {
                                  using (var taskSession = _sessionFactory.CreateSessionAsSystem())
                                  {
                                      var executionContext = new BuildEventHandlerExecutionContext(taskSession, this, _variableController, configurationVersionId, buildEventHandlerId, buildId, beheTokenSource.Token, buildAction, currentLogWriter);
                                      currentBuildEventHandler.Execute(executionContext, currentBuildEventType, buildEventArgs);
                                  }
                              },
                              buildEventTaskInfo)
                    .ContinueWith(OnExecuteBuildEventHandlerTaskComplete, TaskContinuationOptions.ExecuteSynchronously);
            }

            // Success here means either that the conditions were unmet or that the handler was
            // handed to a background task; otherwise it is the inline handler's result.
            return currResult;
        }

        /// <summary>
        /// The stage name is the location's string value, followed by ": " and RelatedStageName
        /// when one is given, wrapped in "_._" on both sides. For UniqueToBuildEventHandler no
        /// lookup is done, so a new stage is always begun. For other locations, an existing stage
        /// with the same name in the build log is resumed instead.
        /// </summary>
        private Stage LogSpecialStage(ISession session, BuildEventType buildEventType, BuildLogWriter logWriter, BuildEventArgs buildEventArgs, Build build, Project project, ConfigurationVersion configurationVersion, ILogSessionManager logSessionManager)
        {
            var buildId = build.Id;
            Stage specialStage;
            var specialStageName = StringEnum.GetStringValue(buildEventType.MessageLocation);
            if (buildEventArgs.RelatedStageName != null)
            {
                specialStageName += ": " + buildEventArgs.RelatedStageName;
            }
            specialStageName = "_._" + specialStageName + "_._";
            StageDTO namedStage = null;
            if (buildEventType.MessageLocation != MessageLocationType.UniqueToBuildEventHandler)
            {
                namedStage = GetNamedStage(logSessionManager, buildId, specialStageName, session);
            }
            if (namedStage == null)
            {
                // A new stage gets order 0, fresh ids for both the stage and its definition, a
                // start time of now and the executing state.
                specialStage = new Stage(build, new StageDefinition(project, configurationVersion, specialStageName, 0));
                specialStage.Id = Guid.NewGuid();
                specialStage.StageDefinition.Id = Guid.NewGuid();
                specialStage.Started = DateTime.UtcNow;
                specialStage.State = BuildState.StageExecuting;
                logWriter.OnStageBegin(specialStage);
            }
            else
            {
                // A resumed stage copies the logged stage's id, state and times, so the new
                // messages attach to the stage already in the log.
                specialStage = new Stage(build, new StageDefinition(project, configurationVersion, specialStageName, namedStage.Order));
                specialStage.Id = namedStage.Id;
                specialStage.StageDefinition.Id = namedStage.Id;
                specialStage.State = namedStage.State;
                specialStage.Started = namedStage.Started;
                specialStage.Finished = namedStage.Finished;
                logWriter.OnResumeStage(specialStage);
            }
            return specialStage;
        }

        /// <summary>
        /// Continuation for background handlers. A fault is logged with the task's description, and
        /// the entry is then removed. Without task info the execution id is unknown, so nothing can
        /// be removed and only a debug message is written.
        /// </summary>
        private void OnExecuteBuildEventHandlerTaskComplete(Task task)
        {
            var taskInfo = task.AsyncState as BuildEventTaskInfo;
            var description = taskInfo == null ? "unknown build event handler" : taskInfo.Description;
            if (task.IsFaulted || task.Exception != null)
            {
                _log.Error("Build Event Handler Controller", "Error executing {0}. Message: {1}", description, task.Exception?.ToDetailedString() ?? "Task is faulted.");
            }

            if (taskInfo == null)
            {
                _log.Debug("Build Event Handler Controller", "Missing build event task info after executing build event handler task");
                return;
            }

            RemoveRunningBuildEventHandler(taskInfo.BuildEventHandlerExecutionId);
        }

        /// <summary>
        /// TryGetValue makes a second removal of the same id harmless; the token source is disposed
        /// only after the entry has left the dictionary.
        /// </summary>
        private static void RemoveRunningBuildEventHandler(Guid buildEventHandlerExecutionId)
        {
            lock (_runningBuildEventHandlersLock)
            {
                if (_runningBuildEventHandlers.TryGetValue(buildEventHandlerExecutionId, out var behInfo))
                {
                    _runningBuildEventHandlers.Remove(buildEventHandlerExecutionId);
                    behInfo.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns null when the build has no readable log file. Any exception is logged and
        /// rethrown, and the read session is closed in the finally block in every case.
        /// </summary>
        private StageDTO GetNamedStage(ILogSessionManager logSessionManager, int buildId, string stageName, ISession session)
        {
            ILogReaderSession logDatabaseSession = null;
            StageDTO namedStage = null;
            try
            {
                logDatabaseSession = GetBuildLogSessionForReading(session, logSessionManager, buildId, true);
                if (logDatabaseSession != null)
                {
                    var logReader = new BuildLogReader(buildId, logDatabaseSession);

                    namedStage = logReader.GetNamedStage(stageName);
                }
            }
            catch (Exception exception)
            {
                _log.Error("Build Event Build Controller", "An exception occurred while reading stage details from the build log. Details: {0}", exception.ToDetailedString());
                throw;
            }
            finally
            {
                if (logDatabaseSession != null)
                {
                    logSessionManager.CloseSession(logDatabaseSession);
                }
            }

            return namedStage;
        }

        /// <summary>
        /// The plug-in manager is given an options getter bound to the configuration manager and
        /// the given configuration, and the system session is disposed once the descriptions are
        /// returned.
        /// </summary>
        public IEnumerable<PlugInDescription> GetBuildEventHandlerPlugIns(Configuration config)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                return new PlugInManager<BuildEventHandlerPlugIn>(new BuildEventHandlerPluginPropertyValueOptionsGetterFactory(session.Resolve<IConfigurationManager>(false), config))
                    .GetPlugInDescriptions();
            }
        }

        public PlugInDescription GetBuildEventHandlerPlugInByName(Configuration config, string name)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                return new PlugInManager<BuildEventHandlerPlugIn>(new BuildEventHandlerPluginPropertyValueOptionsGetterFactory(session.Resolve<IConfigurationManager>(false), config))
                    .GetPlugInDescription(name);
            }
        }

        /// <summary>
        /// Cancels every registered execution of the given build, inline or queued, through its
        /// token. Entries are left in the dictionary and are removed when each execution finishes.
        /// </summary>
        public void StopBuildEventHandlers(int buildId)
        {
            lock (_runningBuildEventHandlersLock)
            {
                var beheList = _runningBuildEventHandlers.Select(beh => beh.Value).Where(behInfo => behInfo.BuildId == buildId);
                foreach (var beh in beheList)
                {
                    beh?.Cancel();
                }
            }
        }

        /// <summary>
        /// Cancels and disposes every run info but leaves the entries in the dictionary; a later
        /// removal calls Dispose again, which does nothing by then.
        /// </summary>
        public void OnApplicationStopping()
        {
            lock (_runningBuildEventHandlersLock)
            {
                var beheList = _runningBuildEventHandlers.Select(beh => beh.Value);
                foreach (var beh in beheList)
                {
                    if (beh != null)
                    {
                        beh.Cancel();
                        beh.Dispose();
                    }
                }
            }
        }

        #region Caching data for build

        /// <summary>
        /// Entry holding an item's JSON text and the UTC time it was last stored.
        /// </summary>
        private class CachedValue
        {
            internal DateTime Timestamp;
            internal string Value;
        }

        /// <summary>
        /// Above this many entries, StoredItemInCache removes the oldest ones.
        /// </summary>
        private const    int    CacheMaxSize     = 50;
        /// <summary>
        /// Default maximum age used by GetItemFromCache when no duration is given.
        /// </summary>
        private static readonly TimeSpan MaxCacheDuration = TimeSpan.FromMinutes(30);

        private readonly ConcurrentDictionary<string, CachedValue> _buildEventHandlerDataCache = new ConcurrentDictionary<string, CachedValue>();

        /// <summary>
        /// The key defaults to the type name of T, and the full key is
        /// "&lt;handlerId&gt;_&lt;buildId&gt;_&lt;key&gt;", so entries are separate per handler and
        /// build. Storing under an existing key replaces the value and resets its timestamp.
        /// </summary>
        public void StoredItemInCache<T>(T item, Guid buildEventHandlerId, int buildId, string key = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                key = typeof(T).ToString();
            }

            var jsonItem = ObjectToJson.ToJson(item);
            var newCachedValue = new CachedValue
                                 {
                                     Value = jsonItem,
                                     Timestamp = DateTime.UtcNow
                                 };

            var beheKey = $"{buildEventHandlerId}_{buildId}_{key}";
            _buildEventHandlerDataCache.AddOrUpdate(beheKey, newCachedValue, (_, _) => newCachedValue);
            if (_buildEventHandlerDataCache.Count > CacheMaxSize)
            {
                // Entries are sorted newest first and everything after the first 50 is removed;
                // for example, with 51 entries only the oldest one goes.
                foreach (var oldestItem in _buildEventHandlerDataCache.OrderByDescending(x => x.Value.Timestamp).Skip(CacheMaxSize))
                {
                    // The entry just written is never evicted, even if it sorts past the limit.
                    if (oldestItem.Key != beheKey)
                    {
                        _buildEventHandlerDataCache.TryRemove(oldestItem.Key, out _);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same key scheme as StoredItemInCache, so T or key must match the stored call.
        /// An entry older than cacheDuration (30 minutes by default) is ignored but not removed.
        /// For example, an item stored 31 minutes ago with the default duration gives the same
        /// result as a missing one, because null JSON is passed to FromJson.
        /// </summary>
        public T GetItemFromCache<T>(Guid buildEventHandlerId, int buildId, string key = null, TimeSpan? cacheDuration = null)
        {
            if (string.IsNullOrEmpty(key))
            {
                key = typeof(T).ToString();
            }

            if (cacheDuration == null)
            {
                cacheDuration = MaxCacheDuration;
            }

            var beheKey = $"{buildEventHandlerId}_{buildId}_{key}";
            var beheData = _buildEventHandlerDataCache.TryGetValue(beheKey, out var cachedValue) && DateTime.UtcNow - cachedValue.Timestamp <= cacheDuration.Value ? cachedValue.Value : null;

            return ObjectToJson.FromJson<T>(beheData);
        }

        #endregion
    }
}
