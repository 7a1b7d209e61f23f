/*
 * Receives callbacks from build agents and routes each one either to a shared table of open
 * stepping logs, keyed by async call id, or to managers resolved from a new system session created
 * for that call. A log must be added with RegisterLog before the agent reports against its call
 * id. Callbacks for ids that are not in the table are dropped without error. The void callbacks
 * catch every exception and write it to the server log, so the agent's call still returns
 * normally. The tag, pin, comment, version, status and server variable methods instead return a
 * result whose Success flag and messages tell the agent what happened. The server variable methods
 * take a write lock through the variable controller, then either release it before returning or
 * report that it stays held until the end of the stage or build.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ServiceModel;
using Autofac;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Common.Services.Contracts;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.UnitTests;
using Continua.Modules.Builds.Variables;
using Continua.Stepping.Common;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;

namespace Continua.Modules.Builds.Services
{
    /// <summary>
    /// PerSession means WCF creates one instance of this class per client session, so the instance
    /// fields belong to one session, while the static log table is shared by every session.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    internal class AgentCallbackService : IAgentCallbackService
    {
        /// <summary>
        /// Static and concurrent because many per-session instances read it while RegisterLog and
        /// DeregisterLog change it from other threads.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, ISteppingLog> _openLogs = new ConcurrentDictionary<Guid, ISteppingLog>();
        /// <summary>
        /// Each database-backed call opens its own system session from this factory and disposes it
        /// with a using block, so no session outlives one callback.
        /// </summary>
        private readonly ISessionFactory _sessionFactory;
        private readonly IServerAgentController _controller;
        private readonly ILogger _log;

        public AgentCallbackService(ISessionFactory sessionFactory, IServerAgentController serverAgentController, ILogger log)
        {
            _sessionFactory = sessionFactory;
            _controller = serverAgentController;
            _log = log;
        }

        /// <summary>
        /// Forwards the agent's initialisation outcome to the controller, which matches it to the
        /// waiting call by asyncCallId.
        /// </summary>
        public void CompleteWorkspaceInitialisation(Guid asyncCallId, Result result, string errorMessage)
        {
            try
            {
                // A failure that has no message is only noted at debug level and is still passed
                // on unchanged, so the controller must cope with an empty errorMessage.
                if (result == Result.Failure && string.IsNullOrEmpty(errorMessage))
                {
                    _log.Debug("AgentCallbackService.CompleteWorkspaceInitialisation", "Workspace initialisation complete signalled with error result and no error message");
                }

                _controller.CompleteInitialisation(asyncCallId, result, errorMessage);
            }
            catch (Exception ex)
            {
                // Exceptions from the controller are logged and swallowed, so the agent never sees
                // a fault for this callback.
                _log.Error("Agent Callback Service", "An error occurred while completing initialisation. Details {0}", ex.ToDetailedString());
            }
        }

        public void CompleteStageExecution(Guid asyncCallId, Result result, string errorMessage, bool hasWarnings)
        {
            try
            {
                _controller.CompleteStageExecution(asyncCallId, result, errorMessage, hasWarnings);
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while completing stage execution. Details {0}", ex.ToDetailedString());
            }
        }

        /// <summary>
        /// TryAdd keeps the first log registered for an id; a second registration with the same id
        /// is ignored, and the earlier log keeps receiving callbacks.
        /// </summary>
        public static void RegisterLog(Guid asyncCallId, ISteppingLog log)
        {
            _openLogs.TryAdd(asyncCallId, log);
        }

        /// <summary>
        /// Removing an id that was never registered does nothing. After removal, every callback for
        /// that id finds no log and returns without effect.
        /// </summary>
        public static void DeregisterLog(Guid asyncCallId)
        {
            ISteppingLog _;
            _openLogs.TryRemove(asyncCallId, out _);
        }

        public void ProcessPending(Guid asyncCallId)
        {
            try
            {
                // A missing log is not an error: the call is ignored, so messages that arrive
                // before registration or after deregistration are lost.
                var log = GetLog(asyncCallId);
                if (log == null)
                    return;

                log.ProcessPending();
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while processing pending messages from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void OnMessage(Guid asyncCallId, Message message, bool processImmediately = false)
        {
            try
            {
                var log = GetLog(asyncCallId);
                if (log == null)
                    return;

                // Each message is tagged as coming from the agent, and the caller's
                // processImmediately flag is passed through unchanged.
                log.OnMessage(message, false, MessageLocationType.Agent, processImmediately);
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while handling a message from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void OnMessageList(Guid asyncCallId, IList<Message> messageList, bool processImmediately = false)
        {
            try
            {
                // A null or empty list returns before the log lookup, so nothing at all happens
                // for it.
                if (messageList == null || messageList.Count < 1)
                    return;

                var log = GetLog(asyncCallId);
                if (log == null)
                    return;

                // Messages are handed to the log in list order. If one throws, the rest of the
                // list is skipped and the catch logs a single error.
                foreach (var item in messageList)
                {
                    log.OnMessage(item, false, MessageLocationType.Agent, processImmediately);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while handling a list of messages from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void OnMetric(Guid asyncCallId, Metric metric, bool processImmediately = false)
        {
            try
            {
                var log = GetLog(asyncCallId);
                if (log == null)
                    return;

                log.OnMetric(metric);
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while handling a metrics message from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void OnMetricList(Guid asyncCallId, IList<Metric> metricList, bool processImmediately = false)
        {
            try
            {
                if (metricList == null || metricList.Count < 1)
                    return;

                var log = GetLog(asyncCallId);
                if (log == null)
                    return;

                // Metrics go to the log one at a time in list order, and the first exception stops
                // the loop.
                foreach (var item in metricList)
                {
                    log.OnMetric(item);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while handling a list of metrics from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void OnActionBegin(Guid asyncCallId, LogAction action)
        {
            try
            {
                // Notifying the stepping log and updating the build status are independent: the
                // status update still runs when no log is registered for this call.
                var log = GetLog(asyncCallId);
                if (log != null)
                    log.OnActionBegin(action);

                // The build status is only touched for actions whose RunId is not -1.
                if (action.RunId != -1)
                {
                    using (var session = _sessionFactory.CreateSessionAsSystem())
                    {
                        var buildManager = session.Resolve<IBuildManager>();
                        // On begin, the action itself is passed with an empty status value and
                        // false; OnActionComplete passes a null action and true for the same
                        // build.
                        buildManager.UpdateStatus(action.RunId, action, "", false);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while handling an 'action begin' message from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void OnFirstChildActionBegin(Guid asyncCallId, LogAction action)
        {
            try
            {
                var log = GetLog(asyncCallId);
                if (log != null)
                    log.OnFirstChildActionBegin(action);
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while handling a 'first child action begin' message from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void OnActionComplete(Guid asyncCallId, LogAction action)
        {
            try
            {
                var log = GetLog(asyncCallId);
                if (log != null)
                    log.OnActionComplete(action);

                if (action.RunId != -1)
                {
                    using (var session = _sessionFactory.CreateSessionAsSystem())
                    {
                        var buildManager = session.Resolve<IBuildManager>();
                        // A null action with true is the completion form of UpdateStatus, matching
                        // the begin call made in OnActionBegin.
                        buildManager.UpdateStatus(action.RunId, null, "", true);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while handling an 'action complete' message from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void OnExecutionBegin(Guid asyncCallId, LogAction action, Execution execution)
        {
            try
            {
                var log = GetLog(asyncCallId);
                if (log != null)
                    log.OnExecutionBegin(action, execution);
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while handling an 'execution begin' message from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void OnExecutionComplete(Guid asyncCallId, LogAction action, Execution execution)
        {
            try
            {
                var log = GetLog(asyncCallId);
                if (log != null)
                    log.OnExecutionComplete(action, execution);
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while handling an 'execution complete' message from agent. Details {0}", ex.ToDetailedString());
            }
        }

        /// <summary>
        /// The only read path into the shared table. A null return means "no open log for this
        /// call", which every caller checks before use.
        /// </summary>
        private static ISteppingLog GetLog(Guid asyncCallId)
        {
            ISteppingLog log;
            if (_openLogs.TryGetValue(asyncCallId, out log))
            {
                return log;
            }
            return null;
        }

        /// <summary>
        /// Flattens the assembly, namespace, fixture and test tree into one list of UnitTest
        /// records, each carrying the names of its parents. For example, two assemblies that each
        /// hold one namespace with one fixture of three tests give six records. The list is then
        /// registered in a single manager call together with the totals.
        /// </summary>
        public void RegisterUnitTests(Guid configId, int buildId, Guid stageId, UnitTestResultsDTO unitTestResults, MetricTotalsDTO totals)
        {
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var unitTests = new List<UnitTest>();
                    foreach (var assembly in unitTestResults.Assemblies)
                    {
                        foreach (var ns in assembly.Namespaces)
                        {
                            foreach (var fixture in ns.Fixtures)
                            {
                                foreach (var test in fixture.Tests)
                                {
                                    // configId, stageId and buildId are copied onto every record,
                                    // so all tests in one call belong to the same build and stage.
                                    var unitTest = new UnitTest(configId, stageId, buildId, assembly.AssemblyName, ns.Namespace, fixture.Fixture, test.Name, test.Success,
                                        test.Result, test.Messages, test.StackTrace, test.Executed, test.TestTime, test.Shelved);
                                    unitTests.Add(unitTest);
                                }
                            }
                        }
                    }

                    var unitTestManager = session.Resolve<IUnitTestManager>();
                    // The totals DTO provides both the totals and the Register value, and both go
                    // to the manager unchanged.
                    unitTestManager.RegisterUnitTests(buildId, stageId, unitTests, totals.Totals, totals.Register);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while registering unit tests from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public void RegisterCodeCoverageMetrics(int buildId, Guid stageId, IList<MetricTotalDTO> totals)
        {
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    // The coverage totals are passed to the build manager unchanged; any failure
                    // is only logged.
                    buildManager.RegisterCodeCoverageMetrics(buildId, stageId, totals);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while registering code covarage metrics from agent. Details {0}", ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Tags are always recorded as user tags. On failure, the reply names the tags and the
        /// mode, for example "appending tags '…' to the build tags" for two or more tags, or
        /// "replacing the build tags with the tag '…'" for one.
        /// </summary>
        public ServerActionResult RegisterBuildTags(int buildId, string[] tags, bool appendTags)
        {
            var result = new ServerActionResult();
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    buildManager.TagBuild(buildId, tags, appendTags, BuildTagType.User);
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                var tagsList = tags.ToCommaDelimitedList();
                // Singular or plural wording depends only on the array length: one element reads
                // "tag", more than one reads "tags".
                var plural = tags.Length > 1;
                var singleOrPluralTags = plural ? "tags '" + tagsList + "'" : "tag '" + tagsList + "'";
                var addUpdateTags = appendTags ? "appending " + singleOrPluralTags + " to the build tags" : "replacing the build tags with the " + singleOrPluralTags;
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while " + addUpdateTags + ": " + ex.Message));
            }
            return result;
        }

        public ServerActionResult UnregisterBuildTags(int buildId, string[] tags, bool removeAllTags, bool logMessage)
        {
            var result = new ServerActionResult();
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    // UntagBuild returns the removed tags as one string, and that string is what
                    // the agent sees when logMessage is true.
                    var removedTags = buildManager.UntagBuild(buildId, tags, BuildTagType.User, removeAllTags);
                    if (logMessage)
                    {
                        // Plurality is judged by whether the returned string contains a space: a
                        // value with no space reads "Tag removed: …", and any space switches it to
                        // "Tags".
                        var removedPlural = removedTags.Contains(" ");
                        var singleOrPluralRemovedTags = removedPlural ? "Tags" : "Tag";
                        result.Messages.Add(new Message(MessageStatusType.Information, singleOrPluralRemovedTags + " removed: " + removedTags));
                    }
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                var tagsList = tags.ToCommaDelimitedList();
                // removeAllTags takes priority in the error text, so "all tags" is reported even
                // when specific tags were also given.
                var singleOrPluralTags = removeAllTags ? "all tags" : tags.Length > 1 ? "tags '" + tagsList + "'" : "tag '" + tagsList + "'";
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while removing " + singleOrPluralTags + " from the build: " + ex.Message));

            }
            return result;
        }

        public ServerActionResult RegisterBuildPin(int buildId, string comment, bool appendComment)
        {
            var result = new ServerActionResult();
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    // Pinning passes true, and appendComment decides whether the comment is added
                    // to the existing pin comment or replaces it.
                    buildManager.SetBuildPin(buildId, true, comment, appendComment);
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                var commentMode = appendComment ? "appending to any existing pin comment" : "replacing any existing pin comment";
                // The failing comment is shortened with Snip(20) before it goes into the error
                // text.
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred setting a build pin with the comment '" + comment.Snip(20) + "' " + commentMode + ": " + ex.Message));
            }
            return result;
        }

        public ServerActionResult UnregisterBuildPin(int buildId)
        {
            var result = new ServerActionResult();
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    // Unpinning reuses SetBuildPin with false, an empty comment and no append.
                    buildManager.SetBuildPin(buildId, false, "", false);
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while removing the build pin: " + ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Looks up the reporting agent by hostname and port so that the server log entry can carry
        /// a link tag to that agent, then logs the agent's message as an error.
        /// </summary>
        public void LogAgentError(string hostname, int port, string message)
        {
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var agentManager = session.Resolve<IServerAgentManager>();
                    var agent = agentManager.GetRegisteredAgentByHostname(hostname, port);
                    _log.Error("Agent", "Agent {0} reported an error: {1}", Link.Tag(2004, agent.Id, agent.Hostname), message);
                }
            }
            catch (Exception ex) when (ex.IsDatabaseUnavailable())
            {
                // This filtered catch is checked before the general one, so an unavailable
                // database is logged only at debug level while every other failure is logged as an
                // error.
                _log.Debug("Agent Callback Service", "Could not log agent error - database unavailable: {0}", ex.Message);
            }
            catch (Exception ex)
            {
                _log.Error("Agent Callback Service", "An error occurred while logging an error from agent. Details {0}", ex.ToDetailedString());
            }
        }

        public ServerActionResult UpdateBuildVersion(int buildId, string value)
        {
            var result = new ServerActionResult();
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    buildManager.UpdateBuildVersion(buildId, value);
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while updating the build version to '" + value + "': " + ex.Message));
            }
            return result;
        }

        public ServerActionResult AddBuildComment(int buildId, string comment, bool appendComment)
        {
            var result = new ServerActionResult();
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();

                    // Comments longer than 10240 characters are cut to 10240 and a warning is
                    // added, and the call still succeeds. For example, a 12000-character comment
                    // is stored as its first 10240 characters.
                    if (comment.Length > 10240)
                    {
                        result.Messages.Add(new Message(MessageStatusType.Warning, "Build comment is longer than maximum of {0} characters and will be truncated.", 10240));
                        comment = comment.Truncate(10240);
                    }

                    buildManager.AddBuildComment(buildId, comment, appendComment);
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Because truncation happens inside the try block, a later failure reports the
                // already-truncated comment.
                string commentMode = appendComment ? "appending '" + comment + "' to the build comment" : "replacing the build comment with '" + comment + "'";
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while " + commentMode + ": " + ex.Message));

            }
            return result;
        }

        public ServerActionResult UpdateBuildStatus(int buildId, LogAction action, string value)
        {
            var result = new ServerActionResult();
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    // A null action selects the overload that takes only a status value; otherwise
                    // the action overload is used with false.
                    if (action == null)
                    {
                        buildManager.UpdateStatus(buildId, value);
                    }
                    else
                    {
                        buildManager.UpdateStatus(buildId, action, value, false);
                    }
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while updating the build status to " + value + ": " + ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Always tries to acquire a write lock on the variable before changing it, whatever
        /// lockVariableForWriting says. That flag only decides whether a newly acquired lock is
        /// kept after the update or released before returning.
        /// </summary>
        public ServerActionWithLockResult UpdateServerVariable(int buildId, string variableName, string value, bool appendOrIncrement, string regExPattern = null,
            bool regExIgnoreCase = false, bool regExFirstMatchOnly = false, string maskedValue = null, bool skipIfNotDefined = false, bool lockVariableForWriting = false, Guid? releaseStageId = null)
        {
            var result = new ServerActionWithLockResult();

            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();

                    var build = buildManager.GetBuildById(buildId);
                    // A missing build or project adds an error message and returns without
                    // attempting a lock, and Success is left unset.
                    if (build == null)
                    {
                        result.Messages.Add(new Message(MessageStatusType.Error, $"Build with id {buildId} was not found when updating server variable '{variableName}'"));
                        return result;
                    }

                    var configuration = build?.Configuration;
                    var project = configuration?.Project;
                    if (project == null)
                    {
                        result.Messages.Add(new Message(MessageStatusType.Error, $"Project was not found for build with id {buildId} when updating server variable '{variableName}'"));
                        return result;
                    }

                    var variableController = session.Resolve<IVariableController>();
                    var lockResult = variableController.AcquireLock(variableName, buildId, build.Version, configuration.Name, project.Name, releaseStageId);
                    try
                    {
                        // When another holder has the lock, the reply is marked Locked and carries
                        // the lock message in LockedMessage rather than in Messages, and no update
                        // is made.
                        if (!lockResult.LockAcquired)
                        {
                            result.Locked = true;
                            result.Success = false;
                            result.LockedMessage = lockResult.Message;
                            return result;
                        }

                        // The lock message is only added to Messages once the lock has been
                        // acquired.
                        result.Messages.Add(new Message(MessageStatusType.Information, lockResult.Message));
                        var updateResult = buildManager.UpdateServerVariable(build, variableName, value, appendOrIncrement, regExPattern, regExIgnoreCase, regExFirstMatchOnly, maskedValue, skipIfNotDefined);
                        result.Update(updateResult);
                    }
                    finally
                    {
                        // The finally block also runs on the early locked return and when the
                        // update throws. It acts only on a lock acquired by this call: if the
                        // current build already held the lock, it is left alone. Otherwise the
                        // lock is kept when lockVariableForWriting is true and released when it is
                        // false. Any exception then reaches the outer catch after this lock
                        // handling.
                        if (lockResult.LockAcquired && !lockResult.LockedByCurrentBuild)
                        {
                            if (lockVariableForWriting)
                            {
                                string releaseStepString = releaseStageId.HasValue ? "stage" : "build";
                                result.Messages.Add(new Message(MessageStatusType.Information, "The acquired write lock will be released at the end of the " + releaseStepString));
                            }
                            else
                            {
                                result.Messages.Add(new Message(MessageStatusType.Information, "Releasing acquired write lock"));
                                variableController.ReleaseLock(variableName, buildId, releaseStageId);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error text names the operation from appendOrIncrement, either "appending or
                // incrementing" or "setting", along with the variable name and value.
                result.Success = false;
                var appendOrIncrementString = appendOrIncrement ? "appending or incrementing" : "setting";
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while " + appendOrIncrementString + " the server variable '" + variableName + "' with the value '" + value + "': " + ex.Message));
            }
            return result;
        }

        /// <summary>
        /// Unlike UpdateServerVariable, a lock is only requested when lockVariableForWriting is
        /// true, and its message is added to Messages whether or not the lock was acquired.
        /// </summary>
        public ServerActionWithLockResult LoadServerVariable(int buildId, string variableName, bool expandExpressions, bool skipIfNotDefined = false, bool lockVariableForWriting = false, Guid? releaseStageId = null)
        {
            var result = new ServerActionWithLockResult();

            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    var build = buildManager.GetBuildById(buildId);
                    if (build == null)
                    {
                        result.Messages.Add(new Message(MessageStatusType.Error, $"Build with id {buildId} was not found when loading server variable '{variableName}'"));
                        return result;
                    }

                    IVariableController variableController = null;
                    bool isValueLockedByCurrentBuild = false;
                    // The project lookup is only needed to build the lock request, so a plain load
                    // without locking never checks the project.
                    if (lockVariableForWriting)
                    {
                        var configuration = build.Configuration;
                        var project = configuration?.Project;
                        if (project == null)
                        {
                            result.Messages.Add(new Message(MessageStatusType.Error, $"Project was not found for build with id {buildId} when loading server variable '{variableName}'"));
                            return result;
                        }

                        variableController = session.Resolve<IVariableController>();
                        var lockResult = variableController.AcquireLock(variableName, buildId, build.Version, configuration.Name, project.Name, releaseStageId);

                        result.Messages.Add(new Message(MessageStatusType.Information, lockResult.Message));
                        // A lock held elsewhere sets Locked and returns before the value is read;
                        // the finally below is not reached on this path.
                        if (!lockResult.LockAcquired)
                        {
                            result.Locked = true;
                            result.Success = false;
                            return result;
                        }
                        // Records whether the current build already held the lock, so the finally
                        // block never releases a lock it did not take.
                        isValueLockedByCurrentBuild = lockResult.LockedByCurrentBuild;
                    }

                    try
                    {
                        var valueResult = buildManager.GetServerVariableValue(build, variableName, expandExpressions, skipIfNotDefined);
                        result.Update(valueResult);
                    }
                    finally
                    {
                        // variableController is non-null only when the lock path ran. A newly
                        // acquired lock is kept when the load succeeded, so the build can write
                        // the value back later, and it is released when the load failed.
                        if (lockVariableForWriting && variableController != null && !isValueLockedByCurrentBuild)
                        {
                            if (result.Success)
                            {
                                string releaseStepString = releaseStageId.HasValue ? "stage" : "build";
                                result.Messages.Add(new Message(MessageStatusType.Information, "The acquired write lock will be released at the end of the " + releaseStepString));
                            }
                            else
                            {
                                result.Messages.Add(new Message(MessageStatusType.Information, "Releasing acquired write lock"));
                                variableController.ReleaseLock(variableName, buildId, releaseStageId);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while loading the server variable '" + variableName + "': " + ex.Message));
            }
            return result;
        }

        public ServerActionWithLockResult AcquireServerVariableLock(int buildId, string variableName, bool skipIfNotDefined = false, Guid? releaseStageId = null)
        {
            var result = new ServerActionWithLockResult();
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    var build = buildManager.GetBuildById(buildId);
                    if (build == null)
                    {
                        result.Messages.Add(new Message(MessageStatusType.Error, $"Build with id {buildId} was not found when acquiring write lock on server variable '{variableName}'"));
                        return result;
                    }

                    var configuration = build.Configuration;
                    var project = configuration?.Project;
                    if (project == null)
                    {
                        result.Messages.Add(new Message(MessageStatusType.Error, $"Project was not found for build with id {buildId} when acquiring write lock on server variable '{variableName}'"));
                        return result;
                    }

                    // Checks that the variable exists before locking. A missing variable with
                    // skipIfNotDefined gives a warning and Success true without any lock; without
                    // that flag it gives an error and Success stays unset.
                    var (variableExists, message) = buildManager.CheckServerVariableExists(build, variableName);
                    if (!variableExists)
                    {
                        if (skipIfNotDefined)
                        {
                            result.Messages.Add(new Message(MessageStatusType.Warning, message));
                            result.Success = true;
                            return result;
                        }
                        else
                        {
                            result.Messages.Add(new Message(MessageStatusType.Error, message));
                            return result;
                        }
                    }

                    var variableController = session.Resolve<IVariableController>();
                    var lockResult = variableController.AcquireLock(variableName, buildId, build.Version, configuration.Name, project.Name, releaseStageId);

                    result.Messages.Add(new Message(MessageStatusType.Information, lockResult.Message));
                    // Locked mirrors whether the variable is locked, and Success mirrors whether
                    // this call acquired it. This method never releases the lock.
                    result.Locked = lockResult.IsLocked;
                    result.Success = lockResult.LockAcquired;

                    return result;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while acquiring write lock on server variable '" + variableName + "': " + ex.Message));
            }
            return result;
        }

        public ServerActionWithLockResult ReleaseServerVariableLock(string variableName, int buildId, Guid? stageId = null)
        {
            var result = new ServerActionWithLockResult();

            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var variableController = session.Resolve<IVariableController>();
                    // ReleaseLock returns false when the lock was not acquired by this build, and
                    // that case is still reported as Success with a warning.
                    var released = variableController.ReleaseLock(variableName, buildId, stageId);
                    if (released)
                    {
                        result.Messages.Add(new Message(MessageStatusType.Information, "Write lock on server variable '" + variableName + "' released"));
                    }
                    else
                    {
                        result.Messages.Add(new Message(MessageStatusType.Warning, "Write lock on server variable '" + variableName + "' was not released because it was not acquired by the current build"));
                    }

                    result.Success = true;
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                // ContinuaException messages are passed through as they are, while any other
                // exception is reported with its detailed string.
                var message = ex is ContinuaException ? ex.Message : ex.ToDetailedString();
                result.Messages.Add(new Message(MessageStatusType.Error, "An error occurred while releasing write lock for server variable '" + variableName + "': " + message));
            }

            return result;
        }
    }
}
