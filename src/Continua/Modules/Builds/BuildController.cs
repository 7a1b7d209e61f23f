/*
 * Keeps in memory what the database does not: licensed build ids under a lock, a cancellation
 * source for each running stage, and per-build stop reasons and gate-failure messages that
 * EndBuild takes out. Initialise puts a build on the build queue, and StartBuild creates its
 * stages and calls ContinueBuild, which queues the next stage. StartStage runs RunStage in the
 * background, which calls ContinueBuild after a successful stage and EndBuild otherwise. Most
 * steps open their own system session, reload the build and return early when it is gone or
 * terminated. StopBuild hands the build to the stage queue, cancels its running stages, or ends it
 * itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.Querying;
using Continua.Querying;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Expressions;
using Continua.Shared.Logging;
using Continua.Stepping.Common;
using Continua.Stepping.Expressions;
using Continua.Stepping.Variables.Descriptors;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Takes a build from its initialisation to its end: puts it on the build queue, creates its
    /// stages when it starts, hands each stage to the stage queue, runs the stage on the agent the
    /// stage queue reserved, and sets the build's final state. Counts the concurrent build
    /// licences the stage queue allocates.
    /// </summary>
    internal class BuildController : IBuildController, IStartableSingleton
    {
        private const string LogName = "Build Controller";

        /// <summary>
        /// A stage in one of these states still has to run, unless NextStage finds a finish time on
        /// it.
        /// </summary>
        private static readonly BuildState[] WaitingStageStates = { BuildState.StageNotRun, BuildState.StageRequeued, BuildState.StageQueuedAfterPromotion };

        private readonly ISessionFactory _sessionFactory;
        private readonly IStageQueue _stageQueue;
        private readonly IBuildQueue _buildQueue;
        private readonly IServerAgentController _agentController;
        private readonly ILogger _log;
        private readonly object _licenceLock = new object();
        /// <summary>
        /// Ids of builds holding a licence; its count is ExecutingBuildCount, and only _licenceLock
        /// guards it.
        /// </summary>
        private readonly HashSet<int> _licensedBuilds = new HashSet<int>();
        /// <summary>
        /// One entry per stage whose RunStage task is running. StartStage adds it before the task
        /// starts and the task's continuation removes it. StopBuild reads it to see whether a build
        /// has a stage running and to cancel that stage.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, (int BuildId, CancellationTokenSource Cancellation)> _runningStages =
            new ConcurrentDictionary<Guid, (int, CancellationTokenSource)>();
        /// <summary>
        /// Why a build was stopped. StopBuild writes it, overwriting any earlier reason, and
        /// RunStage writes it only if none is present. EndBuild takes it out once to choose the
        /// final state and message.
        /// </summary>
        private readonly ConcurrentDictionary<int, (StoppedBy StoppedBy, string Message)> _stops = new ConcurrentDictionary<int, (StoppedBy, string)>();
        /// <summary>
        /// The gate failure message ContinueBuild records before ending a build, taken out by
        /// EndBuild.
        /// </summary>
        private readonly ConcurrentDictionary<int, string> _gateFailures = new ConcurrentDictionary<int, string>();

        public BuildController(ISessionFactory sessionFactory, IStageQueue stageQueue, IBuildQueue buildQueue, IServerAgentController agentController, ILogger log)
        {
            _sessionFactory = sessionFactory;
            _stageQueue = stageQueue;
            _buildQueue = buildQueue;
            _agentController = agentController;
            _log = log;
        }

        #region Licences

        /// <summary>
        /// The number of concurrent builds the licence allows. Nothing in the server sets it, so
        /// without a licence it stays 0.
        /// </summary>
        public int TotalBuildLicences { get; set; }

        public int ExecutingBuildCount
        {
            get
            {
                lock (_licenceLock)
                {
                    return _licensedBuilds.Count;
                }
            }
        }

        public int NumberOfLicencesAvailable()
        {
            // Floored at zero: if TotalBuildLicences is 2 while three builds hold licences, this
            // gives 0, not -1.
            return Math.Max(0, TotalBuildLicences - ExecutingBuildCount);
        }

        public bool LicencesAvailable()
        {
            return NumberOfLicencesAvailable() > 0;
        }

        /// <summary>
        /// True when the build holds a licence, false when every licence is taken, null when the
        /// build is gone or ending.
        /// </summary>
        public bool? AllocateLicence(int buildId)
        {
            // The database check runs in its own session before the lock is taken, so no database
            // work happens while the lock is held.
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var build = session.Database.Get<Build>(buildId);
                if (build == null || build.State.IsTerminated() || build.State.IsStopping())
                    return null;
            }

            lock (_licenceLock)
            {
                // Allocation is idempotent: a build that already holds a licence gets true again
                // without using a second one. With TotalBuildLicences at 0, every other build gets
                // false.
                if (_licensedBuilds.Contains(buildId))
                    return true;
                if (_licensedBuilds.Count >= TotalBuildLicences)
                    return false;
                _licensedBuilds.Add(buildId);
            }
            _log.Debug(LogName, "Licence allocated to build {0}", buildId);
            return true;
        }

        public void FreeLicence(int buildId)
        {
            lock (_licenceLock)
            {
                // Remove reports whether the build held a licence, so a second free of the same
                // build changes nothing and logs nothing.
                if (_licensedBuilds.Remove(buildId))
                    _log.Debug(LogName, "Licence of build {0} freed", buildId);
            }
        }

        #endregion

        #region Starting

        /// <summary>
        /// Puts the builds that were waiting or running when the server stopped back on their
        /// queues, then lets the stage queue start stages.
        /// </summary>
        public void OnApplicationStarting()
        {
            // Runs in the background so start-up does not wait for it. The flag is set in finally,
            // so it is set even when requeuing throws.
            Task.Run(() =>
            {
                try
                {
                    RequeueBuilds();
                }
                catch (Exception ex)
                {
                    _log.Error(LogName, "An error occurred while requeuing builds: {0}", ex.ToDetailedString());
                }
                finally
                {
                    _stageQueue.DoneRequeuingBuilds = true;
                }
            });
        }

        private void RequeueBuilds()
        {
            List<Build> builds;
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                builds = session.Database.Query<Build>(false).Where(b => b.SummaryState == BuildSummaryState.Initial
                                                                        || b.SummaryState == BuildSummaryState.Queued
                                                                        || b.SummaryState == BuildSummaryState.Running).ToList();
                foreach (var build in builds)
                {
                    var waitingStage = OrderedStages(build).FirstOrDefault(s => s.State.IsQueued() || s.State == BuildState.StageReady);
                    // There are three cases. A queued build with a waiting stage sends that stage
                    // straight back to the stage queue. A build that is not running goes back on
                    // the build queue. A running build is stopped with StoppedBy.Error without
                    // waiting, a stop EndBuild reads as BuildError.
                    if (build.State.IsQueued() && waitingStage != null)
                    {
                        _log.Debug(LogName, "Requeuing stage '{0}' of build {1}", waitingStage.Name, build.Id);
                        QueueStage(waitingStage.Id);
                    }
                    else if (!build.State.IsRunning())
                    {
                        _log.Debug(LogName, "Requeuing build {0}", build.Id);
                        _buildQueue.QueueBuild(build.Id);
                    }
                    else
                    {
                        StopBuild(build.Id, StoppedBy.Error, false, "The server stopped while the build was running.");
                    }
                }
            }
        }

        public void Initialise(int buildId, bool skipQueueConditions = false)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var buildManager = session.Resolve<IBuildManager>();
                var build = buildManager.GetBuildById(buildId, false, false);
                // Gone, ended and stopping builds are left alone; the others are marked queued
                // before they go on the build queue.
                if (build == null || build.State.IsTerminated() || build.State.IsStopping())
                    return;

                buildManager.UpdateStatus(build, BuildState.BuildQueued, "Build queued");
            }

            // The skip flag is set before the build is queued, so the queue already holds it when
            // the build arrives.
            if (skipQueueConditions)
                _buildQueue.SkipQueueConditions(buildId);
            _buildQueue.QueueBuild(buildId);
        }

        public void StartBuild(int buildId)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var buildManager = session.Resolve<IBuildManager>();
                var build = buildManager.GetBuildById(buildId, false, false);
                if (build == null || build.State.IsTerminated() || build.State.IsStopping())
                    return;

                buildManager.UpdateStatus(build, BuildState.BuildStarting, "Starting build");
                // A build may already have a workspace; one is created only when missing, but it
                // is initialised either way.
                if (build.Workspace == null)
                    build.Workspace = new Workspace(build);
                build.Workspace.Initialise(build);
                AssociateRepositoryCacheRevision(build);

                Stage previous = null;
                // Creates one Stage for each enabled, unarchived definition in StageOrder, each
                // given the stage made before it as its previous.
                foreach (var definition in build.ConfigurationVersion.Stages.Where(s => s.Enabled && !s.Archived).OrderBy(s => s.StageOrder))
                {
                    var stage = new Stage(build, definition, previous);
                    build.Stages.Add(stage);
                    previous = stage;
                }

                build.Started = DateTime.UtcNow;
                // Saved before the session closes, because ContinueBuild opens a new session and
                // reloads the build with these stages. With no enabled stages, ContinueBuild finds
                // nothing to run and no gate to check. It then calls EndBuild, which gives
                // BuildCompleted with "Build completed" unless a stop was recorded.
                session.Database.SaveChanges();
                buildManager.UpdateStatus(build, BuildState.BuildStarted, "Build started with {0} stages", build.Stages.Count);
            }

            ContinueBuild(buildId);
        }

        /// <summary>
        /// Ends the build as failed when the stage that has just succeeded does not meet its gate
        /// conditions; otherwise passes over the stages whose skip conditions are met, hands the
        /// build's next stage to the stage queue, holds it for promotion when it is not promoted
        /// automatically or its promote conditions are not met, or ends the build when no stage
        /// is left.
        /// </summary>
        public void ContinueBuild(int buildId)
        {
            Stage next;
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var buildManager = session.Resolve<IBuildManager>();
                var build = buildManager.GetBuildById(buildId, false, false);
                if (build == null || build.State.IsTerminated() || build.State.IsStopping())
                    return;

                next = NextStage(build);
                // The stage that has just ended is the one before the next, or the last stage when
                // none is left to run.
                var ended = next == null ? OrderedStages(build).LastOrDefault() : next.Previous;
                // Gate conditions are evaluated only when that stage completed, the next stage, if
                // any, has not run, and the stage has gate conditions.
                var gate = ended?.State == BuildState.StageCompleted && (next == null || next.State == BuildState.StageNotRun) && ended.StageDefinition.GateConditions.Count > 0
                    ? EvaluateStageConditions(ended, ended.StageDefinition.GateConditions, ended.StageDefinition.GateConditionsLogic,
                        $"Build failed as stage '{ended.Name}' did not meet the following gate conditions:\r\n")
                    : null;
                if (gate?.ConditionMet == false)
                {
                    // A failed gate stores its message and clears next, so the build ends below.
                    // EndBuild reports BuildFailed with this message unless an error, a stop or a
                    // failed stage takes precedence.
                    _gateFailures[buildId] = gate.FullMessage;
                    next = null;
                }

                // Each skipped stage keeps StageNotRun but gets a finish time, which makes
                // NextStage pass over it. The loop stops at the first stage that has no skip
                // conditions or whose conditions are not met, or when no stage is left.
                while (next != null && next.State == BuildState.StageNotRun && next.StageDefinition.SkipConditions.Count > 0)
                {
                    var skip = EvaluateStageConditions(next, next.StageDefinition.SkipConditions, next.StageDefinition.SkipConditionsLogic,
                        $"Stage '{next.Name}' skipped as the following skip conditions were met:\r\n");
                    if (!skip.ConditionMet)
                        break;
                    next.Finished = DateTime.UtcNow;
                    buildManager.UpdateStageStatus(next, BuildState.StageNotRun, false);
                    buildManager.UpdateStatus(build, build.State, skip.FullMessage);
                    next = NextStage(build);
                }

                var promote = next != null && next.State == BuildState.StageNotRun && !next.IsFirst && next.StageDefinition.AutomaticallyPromote && next.StageDefinition.PromoteConditions.Count > 0
                    ? EvaluateStageConditions(next, next.StageDefinition.PromoteConditions, next.StageDefinition.PromoteConditionsLogic,
                        $"Stage '{next.Name}' is waiting to be promoted as the following promote conditions were not met:\r\n")
                    : null;
                // A later stage is held when it needs manual promotion or its automatic promote
                // conditions are not met; the first stage is never held. Holding marks stage and
                // build pending promotion, stamps Finished, releases the build's shared resource
                // locks and its licence, and returns without ending the build. A second stage
                // 'Deploy' without automatic promotion gives "Stage 'Deploy' is waiting to be
                // promoted".
                if (next != null && next.State == BuildState.StageNotRun && !next.IsFirst && (!next.StageDefinition.AutomaticallyPromote || promote?.ConditionMet == false))
                {
                    buildManager.UpdateStageStatus(next, BuildState.StagePendingPromotion, false);
                    build.Finished = DateTime.UtcNow;
                    buildManager.UpdateStatus(build, BuildState.StagePendingPromotion, promote?.FullMessage ?? string.Format("Stage '{0}' is waiting to be promoted", next.Name));
                    session.Resolve<SharedResourceLocks.ISharedResourceLockController>().ReleaseLocks(buildId, null, true);
                    FreeLicence(buildId);
                    return;
                }

                if (next != null)
                {
                    buildManager.UpdateStageStatus(next, BuildState.StageAwaitingAgent, false);
                }
            }

            if (next == null)
                EndBuild(buildId);
            else
                QueueStage(next.Id);
        }

        public void QueueStage(Guid stageId)
        {
            _stageQueue.QueueStage(stageId);
        }

        /// <summary>
        /// Runs the stage on the agent the stage queue reserved for it, in the background.
        /// </summary>
        public void StartStage(int buildId, Guid stageId)
        {
            var cancellation = new CancellationTokenSource();
            _runningStages[stageId] = (buildId, cancellation);
            Task.Run(() => RunStage(buildId, stageId, cancellation.Token)).ContinueWith(task =>
            {
                _runningStages.TryRemove(stageId, out _);
                cancellation.Dispose();
                if (task.IsFaulted)
                    _log.Error(LogName, "An error occurred while running stage with id {0} of build {1}: {2}", stageId, buildId, task.Exception.ToDetailedString());
            });
        }

        private void RunStage(int buildId, Guid stageId, CancellationToken cancellationToken)
        {
            Result result;
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var buildManager = session.Resolve<IBuildManager>();
                var stage = buildManager.GetStageById(stageId, false);
                var build = stage?.Build;
                if (stage == null || build == null)
                    return;
                if (build.State.IsStopping() || build.State.IsTerminated())
                {
                    // Stopped between leaving the stage queue and starting.
                    _agentController.ReleaseReservation(stageId);
                    return;
                }

                string errorMessage;
                var log = new BuildLogWriter(build.Workspace.LocalLocation, session.Resolve<ILogSessionManager>(), _log);
                try
                {
                    stage.Started = DateTime.UtcNow;
                    stage.PreviousDuration = (buildManager as BuildManager)?.GetPreviousStageDuration(stage);
                    buildManager.UpdateStageStatus(stage, BuildState.StageExecuting, false);
                    buildManager.UpdateStatus(build, BuildState.StageExecuting, "Executing stage '{0}' on agent '{1}'", stage.Name, stage.AgentName);
                    log.OnStageBegin(stage);

                    var action = ActionSerializer.Deserialize(stage.StageDefinition.Actions);
                    // The token is the one StopBuild cancels; the returned result decides the
                    // stage's state below.
                    result = _agentController.Execute(session, cancellationToken, action, stage, log, out errorMessage, out _, out _);
                }
                catch (Exception ex)
                {
                    // Any exception becomes an Error result carrying the exception's message, so
                    // the stage still gets a final state and its reservation is released.
                    result = Result.Error;
                    errorMessage = ex.Message;
                    _log.Error(LogName, "An error occurred while executing stage '{0}' of build {1}: {2}", stage.Name, buildId, ex.ToDetailedString());
                }

                // Reloaded so a stop requested while the stage ran is seen. A stopping build turns
                // any result except Success into StageStopped, so an agent Failure after a stop
                // gives StageStopped, not StageFailed.
                buildManager.Refresh(build);
                var state = build.State.IsStopping() && result != Result.Success ? BuildState.StageStopped : Build.GetBuildStateFromResult(result);
                if (!string.IsNullOrEmpty(errorMessage))
                    log.OnMessage(new Message(MessageStatusType.Error, errorMessage));
                stage.Finished = DateTime.UtcNow;
                buildManager.UpdateStageStatus(stage, state, true);
                log.OnStageComplete(state);

                _agentController.ReleaseReservation(stageId);
                _agentController.ReleaseSharedResourceAndVariableLocks(stage);
                _log.Debug(LogName, "Stage '{0}' of build {1} ended with result {2}. {3}", stage.Name, buildId, result, errorMessage);
            }

            // Success, or an action's request to stop this stage after success, continues with the
            // next stage. An action's request to stop the build records a stop by Action unless
            // one is already recorded, and the build ends. With no failed stage, EndBuild then
            // completes it with "Build stopped by an action". Every other result ends the build.
            if (result == Result.Success || result == Result.StageSuccessStopRequestedByAction)
                ContinueBuild(buildId);
            else
            {
                if (result == Result.BuildSuccessStopRequestedByAction)
                    _stops.TryAdd(buildId, (StoppedBy.Action, "Build stopped by an action"));
                EndBuild(buildId);
            }
        }

        #endregion

        #region Stopping and ending

        public void StopBuild(int buildId, StoppedBy stoppedBy, bool waitUntilStopped = true, string msg = null, params object[] args)
        {
            // Formatted only when arguments are given, so a message containing braces that comes
            // without arguments is used as it stands.
            var message = msg == null ? null : args == null || args.Length == 0 ? msg : string.Format(msg, args);
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var buildManager = session.Resolve<IBuildManager>();
                var build = buildManager.GetBuildById(buildId, false, false);
                if (build == null || build.State.IsTerminated())
                    return;

                _log.Debug(LogName, "Stopping build {0} ({1}): {2}", buildId, stoppedBy, message);
                // Overwrites any earlier stop reason for the build; EndBuild reads the latest.
                _stops[buildId] = (stoppedBy, message);
                (buildManager as BuildManager)?.StopBuildInitialization(buildId);

                if (_stageQueue.HasBuildOnQueue(buildId))
                {
                    // The stage queue cancels the build on its own thread and then ends it.
                    _stageQueue.StopBuild(buildId);
                    return;
                }

                // With a stage running, each of the build's running stage tokens is cancelled and
                // the agent controller is told to stop; RunStage then finishes the stage and ends
                // the build.
                if (_runningStages.Values.Any(r => r.BuildId == buildId))
                {
                    buildManager.UpdateStatus(build, BuildState.BuildStopping, message ?? "Stopping build");
                    foreach (var running in _runningStages.Values.Where(r => r.BuildId == buildId))
                        running.Cancellation.Cancel();
                    _agentController.StopBuild(buildId);
                }
                else
                {
                    // With nothing running, a build that never left the queue or initialisation
                    // gives back its build number. A stop from a promotion cancellation or timeout
                    // sets BuildCancellingPromotion instead of BuildStopping, and EndBuild does
                    // not read that as a user stop.
                    if (build.State.IsQueued() || build.State == BuildState.BuildInitialising)
                        buildManager.DecrementBuildNumber(build);
                    if (stoppedBy != StoppedBy.StagePromotionCancellation && stoppedBy != StoppedBy.StagePromotionTimeout)
                        buildManager.UpdateStatus(build, BuildState.BuildStopping, message ?? "Stopping build");
                    else
                        buildManager.UpdateStatus(build, BuildState.BuildCancellingPromotion, message ?? "Cancelling promotion");
                }
            }

            if (_runningStages.Values.Any(r => r.BuildId == buildId))
            {
                // The stage's runner ends the build once the agent has stopped.
                for (var wait = 0; waitUntilStopped && wait < 600 && _runningStages.Values.Any(r => r.BuildId == buildId); wait++)
                    Thread.Sleep(100);
                return;
            }

            EndBuild(buildId);
        }

        /// <summary>
        /// Sets the build's final state from how it was stopped or from its stages' states, and
        /// gives back what it holds.
        /// </summary>
        public void EndBuild(int buildId)
        {
            if (_stageQueue.HasBuildOnQueue(buildId))
                _stageQueue.StopBuild(buildId);
            _buildQueue.StopBuild(buildId);

            // The finally frees the licence on every path, including the early return for a build
            // already terminated and any exception.
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var buildManager = session.Resolve<IBuildManager>();
                    var build = buildManager.GetBuildById(buildId, false, false);
                    if (build == null || build.State.IsTerminated())
                        return;

                    // Each reason is removed as it is read, so it serves only this ending. When no
                    // stop was recorded, stop is the default tuple with a null Message, so the ??
                    // fallbacks below apply.
                    var stopped = _stops.TryRemove(buildId, out var stop);
                    var gateFailed = _gateFailures.TryRemove(buildId, out var gateMessage);
                    var stages = OrderedStages(build);
                    // A requeued stage counts only by its last run.
                    var lastRuns = stages.GroupBy(s => s.StageDefinition.StageEditId == Guid.Empty ? s.StageDefinition.Id : s.StageDefinition.StageEditId)
                        .Select(g => g.OrderByDescending(s => s.RequeueCount).First()).ToList();
                    var failedStage = lastRuns.FirstOrDefault(s => s.State.IsFailure());

                    BuildState finalState;
                    string message;
                    // Branches are tried in order: error (a stop by Error or a build already in an
                    // error state), then stopped (a stop by User, a build in BuildStopping, or any
                    // last run stopped). Next come the first failed stage in chain order, then a
                    // gate failure, then completed. A user stop after a stage failed therefore
                    // ends as BuildStoppedByUser.
                    if (stopped && stop.StoppedBy == StoppedBy.Error || build.State.IsError())
                    {
                        finalState = BuildState.BuildError;
                        message = stop.Message ?? build.StatusMessage;
                    }
                    else if (stopped && stop.StoppedBy == StoppedBy.User || build.State == BuildState.BuildStopping
                             || lastRuns.Any(s => s.State == BuildState.StageStopped))
                    {
                        finalState = BuildState.BuildStoppedByUser;
                        message = stop.Message ?? "Build stopped";
                    }
                    else if (failedStage != null)
                    {
                        finalState = failedStage.State.IsError() ? BuildState.BuildError : BuildState.BuildFailed;
                        message = $"Build {(failedStage.State.IsError() ? "error" : "failed")} in stage '{failedStage.Name}'";
                    }
                    else if (gateFailed)
                    {
                        finalState = BuildState.BuildFailed;
                        message = gateMessage;
                    }
                    else
                    {
                        finalState = BuildState.BuildCompleted;
                        message = stop.Message ?? "Build completed";
                    }

                    // Stages left queued or running are marked stopped, and a stage held for
                    // promotion goes back to not run.
                    foreach (var stage in stages)
                    {
                        if (stage.State.IsQueued() || stage.State.IsRunning())
                            buildManager.UpdateStageStatus(stage, BuildState.StageStopped, false);
                        else if (stage.State == BuildState.StagePendingPromotion)
                            buildManager.UpdateStageStatus(stage, BuildState.StageNotRun, false);
                    }

                    // An earlier finish time, such as the one stamped when a stage was held for
                    // promotion, is kept.
                    build.Finished = build.Finished ?? DateTime.UtcNow;
                    buildManager.UpdateStatus(build, finalState, message);
                    buildManager.ReleaseSharedResourceAndVariableLocks(buildId);
                    _log.Debug(LogName, "Build {0} ended as {1}: {2}", buildId, finalState, message);
                }
            }
            finally
            {
                FreeLicence(buildId);
            }
        }

        #endregion

        #region Workspace

        public string GetBuildWorkspaceFolder(int buildId)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                return session.Database.Get<Build>(buildId)?.Workspace?.LocalLocation;
            }
        }

        public void AssociateRepositoryCacheRevision(int buildId)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var build = session.Database.Get<Build>(buildId);
                if (build == null)
                    return;
                AssociateRepositoryCacheRevision(build);
                // This overload loads the build and saves the change itself; StartBuild calls the
                // private one inside its own session.
                session.Database.SaveChanges();
            }
        }

        /// <summary>
        /// Each repository of the build is checked out on the agent at the revision of the
        /// server's repository cache that holds the build's changeset.
        /// </summary>
        private static void AssociateRepositoryCacheRevision(Build build)
        {
            foreach (var buildRepository in build.BuildRepositories.Where(r => r.Repository != null))
            {
                // For each repository, the most recently created changeset of that repository with
                // a cache revision wins; a repository with none keeps its current CacheRevision.
                var changeset = build.Changesets.Select(c => c.Changeset)
                    .Where(c => c?.Repository != null && c.Repository.Id == buildRepository.Repository.Id && c.CacheRevision != null)
                    .OrderByDescending(c => c.Created).FirstOrDefault();
                if (changeset != null)
                    buildRepository.CacheRevision = changeset.CacheRevision;
            }
        }

        #endregion

        /// <summary>
        /// The first stage that waits to run; a skipped stage stays not run, with its finish time
        /// set.
        /// </summary>
        private static Stage NextStage(Build build)
        {
            return OrderedStages(build).FirstOrDefault(s => WaitingStageStates.Contains(s.State) && s.Finished == null);
        }

        /// <summary>
        /// Evaluates a stage's skip, promote or gate conditions over the stage and its build, as
        /// the build manager evaluates a configuration's queue conditions: all of them with And
        /// logic, any of them with Or. The message lists, under the intro, the conditions that
        /// decided the result.
        /// </summary>
        private static EvaluationResult EvaluateStageConditions(Stage stage, IList<Expression> conditions, ConditionExpressionLogic logic, string intro)
        {
            var queryEngine = new QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(stage.Build.Variables), RootDescriptorFactory.ForStageGate(stage));
            var evalEngine = new ExpressionEvaluator(queryEngine);
            var results = conditions.Select(evalEngine.Evaluate).ToList();
            var conditionMet = logic == ConditionExpressionLogic.And ? results.All(r => r.ConditionMet) : results.Any(r => r.ConditionMet);
            // Only results that agree with the outcome go into the message. With Or logic,
            // condition A met and B not, the result is met and the message lists A alone.
            return new EvaluationResult(conditionMet, results.Where(r => r.ConditionMet == conditionMet).ToList(), intro);
        }

        /// <summary>
        /// The build's stages from the first along their links.
        /// </summary>
        private static List<Stage> OrderedStages(Build build)
        {
            var ordered = new List<Stage>();
            var stage = build.Stages.FirstOrDefault(s => s.Previous == null);
            // The Contains check stops the walk if the links form a cycle. If several stages have
            // no previous, the first in the list heads the chain and the others follow at the end
            // in list order.
            while (stage != null && !ordered.Contains(stage))
            {
                ordered.Add(stage);
                stage = stage.Next;
            }
            // Stages off the chain still count.
            ordered.AddRange(build.Stages.Where(s => !ordered.Contains(s)));
            return ordered;
        }
    }
}
