/*
 * Keeps an in-memory set of build ids that a background monitor polls, and starts or continues
 * each build once nothing holds it back. The public methods change three collections under one
 * lock and call ForcePoll. Monitor takes a snapshot of the queued ids and runs CheckBuild on each
 * without holding the lock. CheckBuild reads the build in a system session and writes a waiting
 * status through Report when the build must wait. Otherwise it removes the build from the queue
 * and hands it to the build controller in a second session, and the poll interval is shorter while
 * any build is queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Continua.Modules.Builds.Common;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Builds waiting to start or continue: a build waits out its quiet period, is discarded when
    /// a discard condition is met, waits for its queue conditions (unless they are skipped) and
    /// for the configuration's shared resource locks, and then the build controller starts it. A
    /// build that has run stages before (after a promotion or a requeued stage) continues with the
    /// variables it was queued with.
    /// </summary>
    internal sealed class BuildQueue : BackgroundMonitor, IBuildQueue
    {
        private const string LogName = "Build Queue";
        /// <summary>
        /// Poll interval while nothing is queued; after each pass Monitor switches between this and
        /// SleepTimeWithBuildsQueued.
        /// </summary>
        private const int IdleSleepTime = 15000;
        private const int SleepTimeWithBuildsQueued = 2000;

        /// <summary>
        /// Queue entry for one build: the variables merged in by QueueBuild and the last status
        /// message that Report wrote.
        /// </summary>
        private sealed class QueuedBuild
        {
            /// <summary>
            /// Written to the build only when it continues, that is, when it already has stages.
            /// </summary>
            public Dictionary<string, string> Variables { get; } = new Dictionary<string, string>();
            public string LastMessage { get; set; }
        }

        private readonly ISessionFactory _sessionFactory;
        private readonly object _queueLock = new object();
        /// <summary>
        /// Holding an entry here is what puts a build on the queue; all three collections are read
        /// and changed only under _queueLock.
        /// </summary>
        private readonly Dictionary<int, QueuedBuild> _queuedBuilds = new Dictionary<int, QueuedBuild>();
        /// <summary>
        /// The flag sets may hold ids that are not queued, because their setters don't check the
        /// queue; StopBuild clears an id from all three.
        /// </summary>
        private readonly HashSet<int> _skipQueueConditions = new HashSet<int>();
        private readonly HashSet<int> _endedQuietPeriods = new HashSet<int>();

        public BuildQueue(ILogger log, ISessionFactory sessionFactory) : base(log)
        {
            _sessionFactory = sessionFactory;
            // Starts idle; Monitor recomputes the interval after every pass.
            SleepTime = IdleSleepTime;
        }

        public override string Name => LogName;

        protected override bool PauseWhenDatabaseUnavailable => true;

        #region IBuildQueue

        public void QueueBuild(int buildId, Dictionary<string, string> variables = null)
        {
            lock (_queueLock)
            {
                // Queuing an id that is already queued keeps its entry and LastMessage and merges
                // the variables, later values winning: {A=1} then {A=2,B=3} leaves {A=2,B=3}.
                if (!_queuedBuilds.TryGetValue(buildId, out var queued))
                    _queuedBuilds[buildId] = queued = new QueuedBuild();
                // A null dictionary only adds the id.
                foreach (var variable in variables ?? new Dictionary<string, string>())
                    queued.Variables[variable.Key] = variable.Value;
            }
            _log.Debug(LogName, "Build {0} added to the build queue", buildId);
            ForcePoll();
        }

        public void SkipQueueConditions(int buildId)
        {
            lock (_queueLock)
            {
                // The flag stays until StopBuild, so it also applies to a build queued later under
                // the same id.
                _skipQueueConditions.Add(buildId);
            }
            ForcePoll();
        }

        public void EndQuietPeriod(int buildId)
        {
            lock (_queueLock)
            {
                _endedQuietPeriods.Add(buildId);
            }
            ForcePoll();
        }

        public void StopBuild(int buildId)
        {
            lock (_queueLock)
            {
                // Removing an id that isn't present does nothing, so repeated calls have no
                // further effect; CheckBuild calls this on every path that ends the build's wait.
                _queuedBuilds.Remove(buildId);
                _skipQueueConditions.Remove(buildId);
                _endedQuietPeriods.Remove(buildId);
            }
        }

        public bool HasBuildOnQueue(int buildId)
        {
            lock (_queueLock)
            {
                return _queuedBuilds.ContainsKey(buildId);
            }
        }

        #endregion

        protected override void Monitor()
        {
            List<int> buildIds;
            lock (_queueLock)
            {
                // Copied under the lock so that CheckBuild runs without it and other threads can
                // queue or stop builds meanwhile; lower ids are checked first.
                buildIds = _queuedBuilds.Keys.OrderBy(id => id).ToList();
            }

            foreach (var buildId in buildIds)
            {
                try
                {
                    // Each build has its own try, so one build's failure doesn't skip the builds
                    // after it.
                    CheckBuild(buildId);
                }
                catch (Exception ex) when (!ex.IsDatabaseUnavailable())
                {
                    // Exceptions that report the database as unavailable are not caught and end
                    // the pass with the build still queued; any other exception drops the build
                    // from the queue and stops it with StoppedBy.Error.
                    _log.Error(LogName, "An error occurred while checking queued build {0}: {1}", buildId, ex.ToDetailedString());
                    StopBuild(buildId);
                    using (var session = _sessionFactory.CreateSessionAsSystem())
                    {
                        // A new system session, since CheckBuild's sessions are already disposed.
                        session.Resolve<IBuildController>().StopBuild(buildId, StoppedBy.Error, false, "An error occurred while starting the build: {0}", ex.Message);
                    }
                }
            }

            lock (_queueLock)
            {
                // Set from what is left after the pass: if the last queued build was started or
                // stopped, the next sleep is the idle one.
                SleepTime = _queuedBuilds.Count == 0 ? IdleSleepTime : SleepTimeWithBuildsQueued;
            }
        }

        private void CheckBuild(int buildId)
        {
            QueuedBuild queued;
            bool skipQueueConditions, quietPeriodEnded;
            lock (_queueLock)
            {
                // The entry may have been removed since Monitor's snapshot, and then there is
                // nothing to do.
                if (!_queuedBuilds.TryGetValue(buildId, out queued))
                    return;
                // The flags are copied under the lock; a flag set after this point takes effect on
                // the next pass.
                skipQueueConditions = _skipQueueConditions.Contains(buildId);
                quietPeriodEnded = _endedQuietPeriods.Contains(buildId);
            }

            bool continuing;
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var buildManager = session.Resolve<IBuildManager>();
                var build = buildManager.GetBuildById(buildId, false, false);
                // A build that is gone, finished or stopping leaves the queue without a status
                // update.
                if (build == null || build.State.IsTerminated() || build.State.IsStopping())
                {
                    StopBuild(buildId);
                    return;
                }

                // After EndQuietPeriod the build goes on before its expiry.
                if (build.IsInQuietPeriod && !quietPeriodEnded)
                {
                    // The build's own state is passed, so only the message changes;
                    // QuietPeriodExpiry is read as set whenever IsInQuietPeriod is true.
                    Report(buildManager, build, queued, build.State, $"Build is waiting for its quiet period to end at {build.QuietPeriodExpiry.Value.ToLocalTime():T}");
                    return;
                }

                // A build with stages skips the discard, queue-condition and lock checks below and
                // only receives its queued variables.
                continuing = build.Stages.Any();
                if (!continuing)
                {
                    var manager = (BuildManager)buildManager;
                    var configuration = build.Configuration;
                    // Discard conditions are checked before queue conditions and are not skipped
                    // by SkipQueueConditions.
                    var discard = manager.CheckConfigurationDiscardConditions(configuration, build);
                    if (discard.ConditionMet)
                    {
                        // Removed from the queue first, then marked discarded and its locks
                        // released.
                        StopBuild(buildId);
                        buildManager.UpdateStatus(build, BuildState.BuildDiscarded, "Build discarded as its discard conditions were met. " + discard.FullMessage);
                        buildManager.ReleaseSharedResourceAndVariableLocks(buildId);
                        return;
                    }

                    if (!skipQueueConditions)
                    {
                        // Evaluated again on every pass until met.
                        var conditions = manager.EvaluateConfigurationQueueConditions(configuration, build);
                        if (!conditions.ConditionMet)
                        {
                            Report(buildManager, build, queued, BuildState.BuildAwaitingQueueConditions, conditions.FullMessage ?? "Build is waiting for its queue conditions to be met");
                            return;
                        }
                    }

                    // Locks are required even when queue conditions are skipped; if they cannot be
                    // acquired, the build waits as BuildAwaitingSharedResources and tries again on
                    // the next pass.
                    var locks = manager.AcquireConfigurationSharedResourceLocks(configuration, build);
                    if (!locks.ConditionMet)
                    {
                        Report(buildManager, build, queued, BuildState.BuildAwaitingSharedResources, locks.FullMessage ?? "Build is waiting to acquire shared resource locks");
                        return;
                    }
                    // An acquisition can succeed with a message, which is written while keeping
                    // the build's current state.
                    if (!string.IsNullOrEmpty(locks.FullMessage))
                        buildManager.UpdateStatus(build, build.State, locks.FullMessage);
                }
                else if (queued.Variables.Count > 0)
                {
                    foreach (var variable in queued.Variables)
                        build.Variables.SetValue(variable.Key, variable.Value);
                    // Saved before this session is disposed, so the variables are stored before
                    // ContinueBuild runs in a new session.
                    session.Database.SaveChanges();
                }
            }

            // Removed before the controller runs; if StartBuild or ContinueBuild throws, Monitor's
            // catch calls StopBuild again, which finds nothing, and then stops the build.
            StopBuild(buildId);
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var controller = session.Resolve<IBuildController>();
                if (continuing)
                    controller.ContinueBuild(buildId);
                else
                    controller.StartBuild(buildId);
            }
        }

        /// <summary>
        /// Why the build still waits, written to its status when it changes.
        /// </summary>
        private static void Report(IBuildManager buildManager, Build build, QueuedBuild queued, BuildState state, string message)
        {
            // Skips the write only when the message equals the last one reported and the state
            // equals the build's current state; LastMessage starts null and every message passed
            // in is non-null, so the first report always writes.
            if (message == queued.LastMessage && state == build.State)
                return;
            queued.LastMessage = message;
            buildManager.UpdateStatus(build, state, message);
        }
    }
}
