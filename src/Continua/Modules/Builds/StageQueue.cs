/*
 * Holds stages that are waiting for an agent, server shared resource locks and a build licence,
 * and starts each stage once all three are secured. QueueStage adds a QueueInfo entry under
 * _queueLock, and StopBuild marks a build in _buildsToCancel. The periodic Monitor pass first
 * cancels marked builds, then orders the entries by build priority and age and visits them through
 * StartQueuedStageIfReady. That method acquires server locks, selects and reserves an agent, waits
 * for a licence and hands the stage to the build controller, releasing what it holds whenever a
 * step fails or the build is cancelled. Both shared lists are only touched inside _queueLock,
 * while the database and controller calls are made outside it.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Shared;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;
using Continua.Properties;

namespace Continua.Modules.Builds
{
    //careful when editing! There is a lot of locking going on, done in a specific way to avoid deadlock.
    internal sealed class StageQueue : BackgroundMonitor, IStageQueue,
                                                IConsumerOf<RunningBuildRemovedMessage>,
                                                IConsumerOf<BuildStateChangedMessage>,
                                                IConsumerOf<AgentUpdatedMessage>
    {
        #region Classes
        /// <summary>
        /// Per-stage queue entry. Build data is copied in at queue time for ordering. The mutable
        /// timestamps record when agents and server locks were last checked or successfully
        /// selected, and they drive both the visit order in Monitor and the deferral rules in
        /// StartQueuedStageIfReady and ItemsHigherInQueueNeedChecking. ErrorMessage holds the last
        /// status text posted for the entry, so an unchanged message is not posted again.
        /// </summary>
        private class QueueInfo
        {
            internal QueueInfo(Guid id, int buildId, BuildPriority priority, DateTime created, DateTime? lastContinued)
            {
                StageId = id;
                BuildId = buildId;
                BuildPriority = priority;
                BuildCreated = created;
                BuildLastContinued = lastContinued;
                AgentSelectionDate = null;
                AgentsLastChecked = null;
                ServerSharedResourceSelectionDate = null;
                ServerSharedResourcesLastChecked = null;
                ErrorMessage = null;
            }

            internal Guid StageId { get; }
            internal int BuildId { get; }
            internal BuildPriority BuildPriority { get; }
            internal DateTime BuildCreated { get; }
            internal DateTime? BuildLastContinued { get; }
            internal DateTime? AgentSelectionDate { get; set; }
            internal DateTime? AgentsLastChecked { get; set; }
            internal DateTime? ServerSharedResourceSelectionDate { get; set; }
            internal DateTime? ServerSharedResourcesLastChecked { get; set; }
            internal string ErrorMessage { get; set; }

            /// <summary>
            /// True once either check time is set. Monitor uses this to spot entries added after
            /// its snapshot, because a new entry has neither time.
            /// </summary>
            internal bool HasBeenChecked => AgentsLastChecked != null || ServerSharedResourcesLastChecked != null;
            /// <summary>
            /// The later of the two check times, or null if neither is set. Example: agents checked
            /// at 10:00:01 and server locks at 10:00:03 gives 10:00:03, while only agents checked
            /// at 10:00:01 gives 10:00:01.
            /// </summary>
            internal DateTime? LastChecked
            {
                get
                {
                    DateTime? lastChecked = null;
                    if (AgentsLastChecked != null)
                    {
                        lastChecked = AgentsLastChecked.Value;
                    }
                    if (ServerSharedResourcesLastChecked != null)
                    {
                        if (lastChecked == null || lastChecked.Value < ServerSharedResourcesLastChecked.Value)
                        {
                            lastChecked = ServerSharedResourcesLastChecked.Value;
                        }
                    }
                    return lastChecked;
                }
            }
        }
        #endregion

        #region Fields
        /// <summary>
        /// Pending stages in arrival order, and Monitor sorts a snapshot of it on each walk. An
        /// entry stays here from QueueStage until it is started, its build errors, or its build is
        /// cancelled.
        /// </summary>
        private readonly List<QueueInfo> _queuedStages;
        /// <summary>
        /// Build ids requested through StopBuild. QueueStage refuses stages of these builds, and
        /// StopAnyCancelledBuilds or CheckIfBuildCancelled removes their entries and then the id
        /// itself.
        /// </summary>
        private readonly List<int> _buildsToCancel;
        private readonly ISessionFactory _sessionFactory;
        private readonly IBuildStatusMessageQueue _buildStatusMessageQueue;
        /// <summary>
        /// Entry that has found an agent but is waiting for stages ahead of it to be rechecked.
        /// While it is set, Monitor keeps looping and visits stages in plain priority order instead
        /// of least-recently-checked order. It is cleared when a stage proceeds to reservation, and
        /// it is read and written without _queueLock.
        /// </summary>
        private QueueInfo _itemWaitingWhileCheckingQueue;
        /// <summary>
        /// Values for SleepTime: the idle one is used when the queue is empty, and the shorter one
        /// while stages wait.
        /// </summary>
        private const int _idleSleepTime = 15000;
        private const int _sleepTimeWithStagesQueued = 2000;
        /// <summary>
        /// Refreshed from the server property each time a stage is queued, and left unchanged if
        /// reading the property fails. The value is passed to agent selection and reservation.
        /// </summary>
        private bool _randomiseAgentOrder;
        private readonly object _queueLock = new object();
        #endregion

        #region Constructor
        /// <summary>
        /// Subscribes to the three build and agent messages and starts the status message queue,
        /// which OnApplicationStopping stops again. SleepTime begins at the idle value.
        /// </summary>
        public StageQueue(ILogger log, IMessageBroker messaging, ISessionFactory sessionFactory, IBuildStatusMessageQueue buildStatusMessageQueue)
            : base(log)
        {
            _sessionFactory = sessionFactory;
            SleepTime = _idleSleepTime;
            _queuedStages = new List<QueueInfo>();
            _buildsToCancel = new List<int>();
            messaging.Subscribe<RunningBuildRemovedMessage>(this);
            messaging.Subscribe<BuildStateChangedMessage>(this);
            messaging.Subscribe<AgentUpdatedMessage>(this);
            _itemWaitingWhileCheckingQueue = null;
            _buildStatusMessageQueue = buildStatusMessageQueue;
            _buildStatusMessageQueue.Start();
        }
        #endregion

        #region Overrides
        /// <summary>
        /// Stops the status message queue before the base shutdown runs.
        /// </summary>
        public override void OnApplicationStopping()
        {
            _log.Information("Stage Queue", "Stopping Stage Queue Monitor");
            _buildStatusMessageQueue.Stop();
            base.OnApplicationStopping();
        }
        #endregion

        #region IStageQueue Implementation
        /// <summary>
        /// Monitor returns at once until this is set true, so stages queued before then stay on the
        /// list untouched.
        /// </summary>
        public bool DoneRequeuingBuilds { get; set; }

        /// <summary>
        /// Queue a stage for execution
        /// </summary>
        public void QueueStage(Guid stageId)
        {
            // Loads the stage and its build in a system session. The request is dropped when
            // either is missing, when the build is stopping or finished, when the build is marked
            // for cancellation, or when the same stage is already queued. The duplicate test runs
            // twice: once to get the count for the status message and again just before adding.
            // The second test is needed because the property read and the status update happen
            // outside the lock, and another thread may queue or cancel in between. ForcePoll is
            // reached only after an add or a caught error, because the early returns leave the
            // method.
            Build build = null;
            using (ISession session = _sessionFactory.CreateSessionAsSystem())
            {
                Stage stage = null;
                IBuildManager buildManager = null;
                try
                {
                    buildManager = session.Resolve<IBuildManager>();
                    stage = buildManager.GetStageById(stageId);
                    if (stage == null) return;

                    build = stage.Build;
                    if (build == null) return;

                    BuildState buildState = build.State;

                    if (buildState.IsStopping() || buildState.IsFailureOrStopped())
                    {
                        _log.Debug("Stage Queue", "Not queuing stage {0} as the build is finished or has been stopped. Status: {1}", stageId, buildState);
                        return;
                    }

                    string name = stage.Name;

                    int queueCount = 0;
                    lock (_queueLock)
                    {
                        if (_buildsToCancel.Contains(build.Id) || _queuedStages.Any(qi => qi.StageId == stageId && qi.BuildId == build.Id))
                        {
                            return;
                        }
                        queueCount = _queuedStages.Count;
                    }

                    // Null here means the property read failed, and the previous flag value is
                    // kept.
                    bool? randomiseAgentOrder = null;
                    try
                    {
                        IServerPropertyManager serverPropertyManager = session.Resolve<IServerPropertyManager>();
                        randomiseAgentOrder = serverPropertyManager.GetPropertyValue<bool>("Server.AgentSelection", "Randomise");
                    }
                    catch (Exception ex)
                    {
                        _log.Warning("Stage Queue", "Error getting randomise agent order property. Leaving as previously set (default is false). Details: {0}", ex.ToDetailedString());
                    }

                    // Posted directly through the build manager with the state change forced, and
                    // done outside the lock so the database work does not hold _queueLock.
                    buildManager.UpdateStatus(build, BuildState.StageAwaitingAgent, true, "Adding stage '{0}' to stage queue. There are currently {1} stages on the queue.", name, queueCount);
                    _log.Debug("Stage Queue", "Adding stage {0} with status '{1}' for build number '{2}' of configuration '{3}' to queue", name, BuildState.StageAwaitingAgent, build.BuildNumber, build.Configuration == null ? "(null)" : build.Configuration.Name);
                    lock (_queueLock)
                    {
                        if (_buildsToCancel.Contains(build.Id) || _queuedStages.Any(qi => qi.StageId == stageId && qi.BuildId == build.Id))
                        {
                            return;
                        }

                        if (randomiseAgentOrder != null)
                        {
                            _randomiseAgentOrder = randomiseAgentOrder.Value;
                        }
                        // The entry is ordered by LastContinued when it is set, so a continued
                        // build is placed by when it was continued rather than when it was
                        // created. If Created is null, its Value throws and the catch below marks
                        // the build as errored.
                        _queuedStages.Add(new QueueInfo(stageId, build.Id, build.Priority, build.Created.Value, build.LastContinued));
                    }
                }
                catch (Exception ex)
                {
                    // The stage may have loaded before the failure while the build variable was
                    // still unset, so the build is taken from the stage here. The build is then
                    // marked BuildError and its locks released, but only when the build manager
                    // was resolved and a build was found.
                    if (build == null && stage != null)
                    {
                        build = stage.Build;
                    }

                    if (buildManager != null && build != null)
                    {
                        buildManager.UpdateStatus(build, BuildState.BuildError, ex.ToString());
                        buildManager.ReleaseSharedResourceAndVariableLocks(build.Id);
                    }

                    string stageDescription = stage == null ? $"stage with id '{stageId}'" : $"stage '{stage.Name}'";
                    if (build != null)
                    {
                        stageDescription += $"for build number '{build.BuildNumber}'";
                        if (build.Configuration != null)
                        {
                            stageDescription += "of configuration '" + build.Configuration.Name + "'";
                        }
                    }

                    _log.Fatal("Stage Queue", "An error occurred while queuing {0} ", stageDescription, ex);
                }
            }
            ForcePoll();
        }

        /// <summary>
        /// Drains _buildsToCancel. Each id is removed from the list under the lock, together with
        /// all of its queued entries, and is then cancelled in a Task.Run task that is not awaited.
        /// Ids that are not reached stay in _buildsToCancel for a later call. Errors only reach the
        /// debug log.
        /// </summary>
        private void StopAnyCancelledBuilds()
        {
            try
            {
                List<int> builds = null;
                lock (_queueLock)
                {
                    // The copy lets the loop run without holding the lock across the cancellation
                    // work.
                    builds = _buildsToCancel.ToList();
                }

                bool doneProcessing = false;

                // doneProcessing makes CompleteProcessing run at most once per call, and only when
                // there is at least one build to cancel.
                while(builds != null && builds.Count > 0)
                {
                    if (!doneProcessing)
                    {
                        _buildStatusMessageQueue.CompleteProcessing(); // dont want more messages coming in while we cancel builds/stages
                        doneProcessing = true;
                    }                    

                    int buildId;
                    List<QueueInfo> queuedStageInfos;
                    lock (_queueLock)
                    {
                        buildId = builds[0];
                        builds.RemoveAt(0);
                        _buildsToCancel.Remove(buildId);
                        queuedStageInfos = _queuedStages.Where(i => i.BuildId == buildId).ToList();
                        foreach (var qi in queuedStageInfos)
                        {
                            _queuedStages.Remove(qi);
                        }
                    }
                    _log.Debug("Stage Queue", "Build {0} is in the cancel list - removing from the stage queue and cancelling.", buildId);
                    // The entries handed over were already taken off the queue, so the task is
                    // what releases their reservations and locks.
                    Task.Run(new Action(()=> CancelBuild(buildId, queuedStageInfos)));
                }
            }
            catch(Exception ex)
            {
                _log.Debug("Stage Queue", "An error occurred while stopping cancelled builds: {0}", ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Opens its own system session because it runs on a background task. It resolves the
        /// controllers and reloads the build by id before delegating to the core overload, and any
        /// failure is logged as an error and swallowed.
        /// </summary>
        private void CancelBuild(int buildId, IReadOnlyCollection<QueueInfo> queuedStageInfos)
        {
            try
            {
                using (ISession session = _sessionFactory.CreateSessionAsSystem())
                {
                    IBuildManager buildManager = session.Resolve<IBuildManager>();
                    IBuildController buildController = session.Resolve<IBuildController>();
                    IServerAgentController serverAgentController = session.Resolve<IServerAgentController>();
                    Build build = buildManager.GetBuildById(buildId, false, true);
                    CancelBuild(buildManager, buildController, serverAgentController, build, queuedStageInfos);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Stage Queue", "Error while cancelling build {0}: {1}", buildId, ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Stops a build whose queued entries the caller has already removed; a null build does
        /// nothing. The nested try/finally blocks keep the releases running even if the state
        /// update throws: first the agent reservation and locks for every passed stage, then the
        /// build's own locks. EndBuild runs last, even if a release throws.
        /// </summary>
        private void CancelBuild(IBuildManager buildManager, IBuildController buildController, IServerAgentController serverAgentController, Build build, IReadOnlyCollection<QueueInfo> queuedStageInfos)
        {
            if (build == null)
            {
                return;
            }

            int buildId = build.Id;
            try
            {
                try
                {
                    _buildStatusMessageQueue.CompleteProcessing(); // dont want more messages coming in while we cancel builds/stages
                    // Reloaded so the terminated/stopping test sees the current state. A build
                    // that is already terminated or stopping keeps its number and status and only
                    // has its resources released.
                    buildManager.Refresh(build);
                    if (!build.State.IsTerminated() && !build.State.IsStopping())
                    {
                        buildManager.DecrementBuildNumber(build); //if the build is cancelled before it starts executing decrement the build number so that it gets reused
                        buildManager.SetBuildStageStopStatus(build, false);
                        if (!build.State.IsError())
                        {
                            // A build in an error state keeps its error status instead of being
                            // shown as stopped by the user.
                            buildManager.UpdateStatus(build, BuildState.BuildStopping, true, "Build cancelled by user");
                        }
                    }
                }
                finally
                {
                    foreach(var stageQueueInfo in queuedStageInfos) //this will include any reserved agents as this is just the build queue info thats been removed from the queue
                    {
                        // release any agent that is reserved
                        Stage stage = buildManager.GetStageById(stageQueueInfo.StageId);
                        if (stage != null)
                        {
                            _log.Debug("Stage Queue", "releasing shared resource and variable locks for stage '{0}'", stage.Name);
                            serverAgentController.ReleaseSharedResourceAndVariableLocks(stage);
                        }

                        _log.Debug("Stage Queue", "releasing agent reservation for stage with id '{0}'", stageQueueInfo.StageId);
                        serverAgentController.ReleaseReservation(stageQueueInfo.StageId);
                    }

                    _log.Debug("Stage Queue", "releasing shared resource locks for build with id '{0}'", buildId);
                    buildManager.ReleaseSharedResourceAndVariableLocks(buildId);
                }
            }
            finally
            {
                buildController.EndBuild(buildId); // may remove it from the stage queue again, but its empty at this point
            }
        }
        #endregion

        #region BackgroundMonitor Implementation
        protected override bool PauseWhenDatabaseUnavailable => true;

        /// <summary>
        /// One scheduling pass. It waits for DoneRequeuingBuilds, clears cancelled builds, and then
        /// repeatedly snapshots the queue and walks it, starting a new walk when a stage returns
        /// true or a new unchecked entry appears. The pass ends when the queue empties, when every
        /// entry has been checked since the pass began, or when a walk leaves started false with no
        /// waiting entry. SleepTime is then set to the short value if stages remain, and to the
        /// idle value otherwise.
        /// </summary>
        protected override void Monitor()
        {
            if (!DoneRequeuingBuilds)
            {
                _log.Debug("Stage Queue", "Waiting for builds to be requeued");
                return;
            }

            bool started = false;
            int outputStageCount = 0;
            StopAnyCancelledBuilds();
            // Counted once at the start of the pass and never refreshed. The loop condition only
            // uses it to require that the queue was non-empty when the pass began.
            int queueCount = -1;
            lock (_queueLock)
            {
                queueCount = _queuedStages.Count;
            }
            DateTime? lastQueueMessageAddedTime = null;
            DateTime? monitorStartTime = DateTime.Now;
            do
            {
                QueueInfo[] orderedQueuedStages = null;

                lock (_queueLock)
                {
                    if (_queuedStages.Count < 1)
                    {
                        SleepTime = _idleSleepTime;
                        return;
                    }

                    // Highest BuildPriority first, then the earliest of LastContinued or Created.
                    // This order defines what counts as higher in the queue for
                    // ItemsHigherInQueueNeedChecking and for the reported positions.
                    orderedQueuedStages = _queuedStages.OrderByDescending(x => x.BuildPriority).ThenBy(x => x.BuildLastContinued ?? x.BuildCreated).ToArray();
                }

                if (orderedQueuedStages == null || orderedQueuedStages.Length < 1)
                {
                    SleepTime = _idleSleepTime;
                    return;
                }

                // Plain priority order is kept while a stage is waiting, so the stages above it
                // are checked in order.
                QueueInfo[] prioritisedStages = orderedQueuedStages;

                // basic selection algorithm favours stages which have been waiting longest for conditions to be met or resource locks to be available
                if (_itemWaitingWhileCheckingQueue == null)
                {
                    // An entry never checked has a null LastChecked, so a single new entry is
                    // enough to keep the pass going.
                    if (orderedQueuedStages.All(x => x.LastChecked != null && x.LastChecked > monitorStartTime))
                    {
                        // we need to sleep long enough for the stages at the top of the queue to be checked, otherwise we could end up skipping far down the queue
                        SleepTime = _sleepTimeWithStagesQueued;
                        // they have all been checked since this round of queue checking has started
                        return;
                    }
                    // With no stage waiting, the least recently checked entries are visited first.
                    // Never-checked entries fall back to MinDateTimeLocal and lead, and OrderBy is
                    // stable, so ties keep priority order. Example: A has the highest priority and
                    // was checked at 10:00:05, B was never checked, and C was checked at 10:00:02,
                    // so they are visited B, C, A. The key prefers AgentsLastChecked over
                    // ServerSharedResourcesLastChecked rather than taking the later of the two.
                    prioritisedStages = orderedQueuedStages.OrderBy(x => x.AgentsLastChecked ?? x.ServerSharedResourcesLastChecked ?? Constants.MinDateTimeLocal).ToArray();
                }


                // Logs the count only when it differs from the previous walk in this pass.
                if (orderedQueuedStages.Length != outputStageCount)
                {
                    outputStageCount = orderedQueuedStages.Length;
                    _log.Debug("Stage Queue", "Number of queued stages is: {0}", outputStageCount);
                }

                for (int i = 0; i < prioritisedStages.Length; i++)
                {
                    lock (_queueLock)
                    {
                        // The test uses the build id, not the stage id, so a snapshot entry is
                        // still visited as long as any stage of its build remains queued.
                        if (!_queuedStages.Any(x => x.BuildId == prioritisedStages[i].BuildId))
                        {
                            continue; // was removed somewhere
                        }
                    }

                    // Re-enabled before each attempt, because the cancellation and selection paths
                    // call CompleteProcessing.
                    _buildStatusMessageQueue.EnableProcessing();
                    started = StartQueuedStageIfReady(orderedQueuedStages, prioritisedStages[i]);

                    Thread.Sleep(1);
                    // Cancellations requested during the attempt are handled before the next entry
                    // is visited.
                    StopAnyCancelledBuilds();
                    // After a stage that did not start, and with no stage waiting, the queue is
                    // searched for entries added since the snapshot. The one-second window since
                    // the last restart limits how often a stream of new entries can restart the
                    // walk.
                    if (!started && _itemWaitingWhileCheckingQueue == null && !(lastQueueMessageAddedTime != null && DateTime.Now.Subtract(lastQueueMessageAddedTime.Value).TotalSeconds <= 1))
                    {
                        lock (_queueLock)
                        {
                            // A new entry is one that was never checked and is absent from the
                            // snapshot. Finding one sets started and breaks, which makes the do
                            // loop take a fresh snapshot.
                            if (_queuedStages.Any(x => !x.HasBeenChecked && !prioritisedStages.Any(qi => qi.StageId == x.StageId)))
                            {
                                lastQueueMessageAddedTime = DateTime.Now;
                                started = true;
                                break; // a stage was added to the queue while we were processing, go around the loop again and handle it if its ready
                            }
                        }
                    }
                    // A true result, from either the stage or the new-entry check, ends this walk
                    // and begins another one from a fresh snapshot.
                    if (started)
                    {
                        lastQueueMessageAddedTime = DateTime.Now;
                        break;
                    }

                    Thread.Sleep(2);
                }
            }
            while (queueCount > 0 && (started || _itemWaitingWhileCheckingQueue != null));


            // Runs once per pass, after the walks; failures only reach the debug log.
            RemoveAllValidRequirementsResults();

            lock (_queueLock)
            {
                SleepTime = _queuedStages.Count < 1
                    ? _idleSleepTime
                    : _sleepTimeWithStagesQueued;
            }
        }

        /// <summary>
        /// Opens a system session just to call RemoveAllValidRequirementsResults on the agent
        /// controller. Any exception is logged at debug level and swallowed.
        /// </summary>
        private void RemoveAllValidRequirementsResults()
        {
            try
            {
                using (ISession session = _sessionFactory.CreateSessionAsSystem())
                {
                    IServerAgentController serverAgentController = session.Resolve<IServerAgentController>();
                    serverAgentController.RemoveAllValidRequirementsResults();
                }
            }
            catch (Exception ex)
            {
                _log.Debug("Stage Queue", "An error occurred while removing all valid requirements results: {0}", ex.ToDetailedString());
            }
        }

        /// <summary>
        /// Moves one entry through each step in turn: server shared resource locks, agent
        /// selection, a check that stages higher in the queue have had their turn, agent
        /// reservation, licence allocation, agent lookup and reachability, then StartStage. A
        /// failure releases what this attempt holds and leaves the entry queued, except for errors
        /// that fail the build or remove the entry. It returns true only when the stage found an
        /// agent but is deferring to entries ahead; every other path returns false. Cancellation is
        /// checked between steps because another thread can stop the build at any point.
        /// </summary>
        private bool StartQueuedStageIfReady(QueueInfo[] orderedQueuedStages, QueueInfo stageQueueInfo)
        {
            Guid stageId = stageQueueInfo.StageId;
            // With no stage waiting, an entry checked in the last 500 ms is skipped. Example:
            // LastChecked at 10:00:00.200 and the time now at 10:00:00.600 is 400 ms apart, so the
            // entry is skipped.
            if(_itemWaitingWhileCheckingQueue == null && stageQueueInfo.LastChecked != null && (DateTime.Now - stageQueueInfo.LastChecked.Value).TotalMilliseconds < 500)
            {
                return false;
            }
            else if (_itemWaitingWhileCheckingQueue != null && _itemWaitingWhileCheckingQueue.StageId != stageId && stageQueueInfo.AgentsLastChecked != null && stageQueueInfo.AgentsLastChecked.Value > _itemWaitingWhileCheckingQueue.AgentSelectionDate)
            {
                // there was an item that was content with a selected agent, but was then waiting on another item before it in the queue
                // lets check this agent out instead - only if we havent already tested this agent since it was found
                return false;
            }

            using (ISession session = _sessionFactory.CreateSessionAsSystem())
            {
                try
                {
                    IBuildManager buildManager = session.Resolve<IBuildManager>();
                    IBuildController buildController = session.Resolve<IBuildController>();
                    IServerAgentController serverAgentController = session.Resolve<IServerAgentController>();
                    ISharedResourceLockController lockController = session.Resolve<ISharedResourceLockController>();

                    int buildId = stageQueueInfo.BuildId;

                    Stage stage = buildManager.GetStageById(stageQueueInfo.StageId);
                    if (stage == null)
                    {
                        // StopBuild only marks the build; the actual cancellation happens later
                        // through the cancel list.
                        StopBuild(buildId);
                        return false;
                    }

                    Build build = stage.Build;                    
                    
                    if (build == null)
                    {
                        StopBuild(buildId);
                        return false;
                    }

                    string name = stage.Name;
                    int buildNumber = build.BuildNumber;
                    string configurationName = build.Configuration == null ? "(null)" : build.Configuration.Name;

                    CachedAgent serverSelectedAgent = null;

                    // This first cancellation check also refreshes the build, so a build stopped
                    // elsewhere is caught before any lock is taken.
                    if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo, true))
                    {
                        return false;
                    }

                    var stageDefinition = stage.StageDefinition;
                    string serverLockMessage = string.Empty;
                    if (stageDefinition?.SharedResourceLocks != null)
                    {
                        // Only locks with ForAgent false are acquired at this point, by the
                        // server.
                        var serverSharedResourceLocks = stageDefinition.SharedResourceLocks.Where(x => !x.ForAgent).ToList<SharedResourceLock>();

                        if (serverSharedResourceLocks.Any())
                        {
                            string buildVersion = build.Version;
                            var serverSharedResourceExpandLabelResult = buildManager.ExpandServerSharedResourceLockAcquireExpressionLabels(build, serverSharedResourceLocks);
                            // A failed label expansion fails and stops the whole build, not just
                            // this stage.
                            if (!serverSharedResourceExpandLabelResult.Success)
                            {
                                stageQueueInfo.ErrorMessage = serverSharedResourceExpandLabelResult.ErrorMessage;
                                UpdateBuildStatus(build.Id, BuildState.BuildFailed, $"#HTML:{serverSharedResourceExpandLabelResult.ErrorMessage}");
                                StopBuild(buildId);
                                return false;
                            }

                            var sharedLockResult = lockController.AcquireLocks(serverSharedResourceLocks, buildId, buildVersion, configurationName, stageId, null, true);
                            // Recorded as checked whether or not the locks were acquired, so the
                            // entry moves back in the least-recently-checked order.
                            stageQueueInfo.ServerSharedResourcesLastChecked = DateTime.Now;

                            if (!sharedLockResult.CanAcquireLocks)
                            {
                                stageQueueInfo.ServerSharedResourceSelectionDate = null;
                                // When the build itself already holds every available lock,
                                // waiting cannot help, so the build is failed and stopped.
                                if (sharedLockResult.BlockedByCurrentBuild)
                                {
                                    string errorMsg = "Stage cannot acquire a shared resource lock as all available locks have already been acquired by the current build:\r\n" + sharedLockResult.Message;
                                    stageQueueInfo.ErrorMessage = errorMsg;
                                    UpdateBuildStatus(build.Id, BuildState.BuildFailed, $"#HTML:{errorMsg}");
                                    StopBuild(buildId);
                                    return false;
                                }


                                var message = "Stage is waiting to acquire server shared resource locks:\r\n" + sharedLockResult.Message;
                                // Posted only when the text differs from the last one, so repeated
                                // waits do not post the same status again.
                                if (message != stageQueueInfo.ErrorMessage)
                                {
                                    stageQueueInfo.ErrorMessage = message;
                                    UpdateBuildStatus(build.Id, BuildState.StageAwaitingAgent, $"#HTML:{message}");
                                }
                                return false;
                            }

                            // A non-null selection date marks an entry that acquired its server
                            // locks, and ItemsHigherInQueueNeedChecking reads it.
                            stageQueueInfo.ServerSharedResourceSelectionDate = DateTime.Now;
                            serverLockMessage = "Stage has acquired the following shared resource locks:\r\n" + sharedLockResult.Message;
                            _log.Debug("Stage Queue", "{0}", serverLockMessage);
                        }
                    }
                    // Stages without server locks still get a check time, so they count as
                    // HasBeenChecked and are subject to the 500 ms skip and the pass-end test in
                    // Monitor.
                    if(stageQueueInfo.ServerSharedResourcesLastChecked == null)
                    {
                        stageQueueInfo.ServerSharedResourcesLastChecked = DateTime.Now;
                    }

                    var serverAgentManager = session.Resolve<IServerAgentManager>();
                    RegisteredAgent serverRegisteredAgent = null;

                    try
                    {
                        if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo))
                        {
                            return false;
                        }

                        _log.Debug("Stage Queue", "Selecting agent for queued stage '{0}' for build number {1} with id {2} for configuration '{3}'", name, buildNumber, buildId, configurationName);

                        IList<string> errMessages;
                        // Captured before it is set below, so on a first selection it is null and
                        // ItemsHigherInQueueNeedChecking treats every entry ahead as needing a
                        // turn. When a date is already set from an earlier deferral, no agent is
                        // selected here, and serverSelectedAgent is still null when passed to
                        // ReserveAgent.
                        DateTime? agentSelectionDate = stageQueueInfo.AgentSelectionDate;
                        if (agentSelectionDate == null)
                        {
                            // CheckIfBuildIsOnCancelQueue is passed as a method group.
                            serverSelectedAgent = serverAgentController.SelectBestAgent(session, stage, CheckIfBuildIsOnCancelQueue, _randomiseAgentOrder, out errMessages);
                            stageQueueInfo.AgentsLastChecked = DateTime.Now;

                            if (serverSelectedAgent == null)
                            {
                                if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo))
                                {
                                    return false;
                                }

                                _log.Debug("Stage Queue", "Queued stage '{0}' for build number {1} for configuration '{2}' is waiting for an agent", name, buildNumber, configurationName);
                                ReportAwaitingAgentStatus(stageQueueInfo, errMessages, buildId);
                                _log.Debug("Stage Queue", "Releasing shared resource and variable locks for stage '{0}'", name);

                                // The server locks acquired above are released when no agent is
                                // found, so they are not held while the stage waits.
                                stageQueueInfo.ServerSharedResourceSelectionDate = null;
                                serverAgentController.ReleaseSharedResourceAndVariableLocks(stage);
                                return false;
                            }
                            stageQueueInfo.AgentSelectionDate = DateTime.Now;
                        }

                        if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo))
                        {
                            return false;
                        }

                        // This zero-based index in the priority order equals the number of stages
                        // ahead. Example: index 2 means two stages are ahead, and it is reported
                        // as position 3 after the increment below.
                        int position = Array.IndexOf(orderedQueuedStages, stageQueueInfo);
                        _log.Debug("Stage Queue", "Queued stage '{0}' for build number {1} for configuration '{2}' has selected a suitable agent - checking any items higher in queue - position in queue is {3}", name, buildNumber, configurationName, position);

                        // Example: stage S is third in priority order on its first visit.
                        // agentSelectionDate is null, so the check returns true; S becomes the
                        // waiting entry, its server locks are released, and true makes Monitor
                        // walk again in priority order. On a later visit S has a selection date,
                        // and it goes ahead once each entry above has had its agents checked, or
                        // its unacquired server locks checked, after that date.
                        if (ItemsHigherInQueueNeedChecking(orderedQueuedStages, stageId, agentSelectionDate))
                        {
                            UpdateBuildStatus(buildId, BuildState.StageAwaitingAgent, "Suitable agent conditions met, checking {0} stages which are higher in stage queue.", position);
                            _log.Debug("Stage Queue", "Queued stage {0} for build number {1} is waiting for a stage higher in the queue to check its configuration conditions", name, buildNumber);
                            _itemWaitingWhileCheckingQueue = stageQueueInfo;
                            _log.Debug("Stage Queue", "Releasing shared resource and variable locks for stage '{0}'", name);

                            serverAgentController.ReleaseSharedResourceAndVariableLocks(stage);
                            return true; // return true so the queue is not paused by Sleep command in the queue loop
                        }
                        else
                        {
                            _itemWaitingWhileCheckingQueue = null; //from this point on we are in 'agent reservation mode' where if something higher on the queue becomes available it is checked first
                        }

                        if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo))
                        {
                            return false;
                        }

                        position = Array.IndexOf(orderedQueuedStages, stageQueueInfo);
                        string agentName = serverSelectedAgent == null ? "agent" : $"agent '{serverSelectedAgent.Hostname}'";
                        // The increment turns the zero-based index into a one-based position for
                        // display.
                        UpdateBuildStatus(buildId, BuildState.StageAwaitingAgent, "Reserving {0} for stage '{1}' which is at position {2} in the stage queue.", agentName, name, ++position);
                        _log.Debug("Stage Queue", "Reserving {0} for stage '{1}' for build number {2} for configuration '{3}' - position in queue is {4}", agentName, name, buildNumber, configurationName, position);

                        serverSelectedAgent = serverAgentController.ReserveAgent(session, serverSelectedAgent, stage, CheckIfBuildIsOnCancelQueue, _randomiseAgentOrder, out errMessages);
                        // The check time is refreshed after reservation, whether or not an agent
                        // was reserved.
                        stageQueueInfo.AgentsLastChecked = DateTime.Now;

                        if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo))
                        {
                            return false;
                        }


                        if (serverSelectedAgent == null)
                        {
                            _log.Debug("Stage Queue", "Could not reserve an agent for stage '{0}' for build number {1} for configuration '{2}' - returning to queue", name, buildNumber, configurationName);
                            ReportAwaitingAgentStatus(stageQueueInfo, errMessages, buildId);

                            // Clearing the selection date means the next visit selects an agent
                            // afresh and defers again to the stages ahead.
                            stageQueueInfo.AgentSelectionDate = null;

                            _log.Debug("Stage Queue", "releasing shared resource and variable locks for stage '{0}'", name);
                            serverAgentController.ReleaseSharedResourceAndVariableLocks(stage);
                            return false;
                        }

                        _log.Debug("Stage Queue", "Reserved agent '{0}' for stage '{1}' for build number {2} for configuration '{3}'", serverSelectedAgent.Hostname, name, buildNumber, configurationName);

                        // A refreshing check follows reservation, so a build stopped elsewhere
                        // releases the newly reserved agent through CancelBuild.
                        if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo, true))
                        {
                            return false;
                        }

                        bool cannotContinueAllocatingAgent = false;
                        // AllocateLicense blocks this thread, polling every 100 ms, until a
                        // licence is granted or the build is cancelled or stopped.
                        if (!AllocateLicense(session, buildManager, buildController, serverAgentController, stageQueueInfo, stage, configurationName))
                        {
                            cannotContinueAllocatingAgent = true;
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(serverLockMessage))
                            {
                                UpdateBuildStatus(build.Id, BuildState.StageAwaitingAgent, $"#HTML:{serverLockMessage}");
                            }

                            if(errMessages.Any())
                            {
                                // Only the first agent message is posted once the agent is
                                // reserved.
                                UpdateBuildStatus(buildId, BuildState.StageAwaitingAgent, "#HTML:{0}", errMessages.First());
                            }

                            // Re-read from the agent manager so that an agent deleted since
                            // reservation is caught before it is assigned to the stage.
                            serverRegisteredAgent = serverAgentManager.GetRegisteredAgentById(serverSelectedAgent.Id, true);

                            if (serverRegisteredAgent == null)
                            {
                                _log.Debug("Stage Queue", "Agent selected for stage '{0}' for build number {1} for configuration '{2}' has been deleted.", name, buildNumber, configurationName);
                                UpdateBuildStatus(buildId, BuildState.StageAwaitingAgent, "#HTML:Selected agent '{0}' has been deleted. Waiting for another agent...", serverSelectedAgent.Hostname);
                                cannotContinueAllocatingAgent = true;
                            }
                            else
                            {
                                // if the agent cannot be communicated with
                                var (canCommunicate, description) = serverAgentController.CanCommunicateWithAgent(serverRegisteredAgent, 3);
                                if (!canCommunicate)
                                {
                                    _log.Debug("Stage Queue", $"Unable to communicate with agent '{serverSelectedAgent.HostAndPort}' selected for stage '{name}', build number {buildNumber}, configuration '{configurationName}'. {description}");

                                    UpdateBuildStatus(buildId, BuildState.StageAwaitingAgent, $"#HTML:Unable to communicate with selected agent '{serverSelectedAgent.Hostname}'. {description} Waiting for another agent...");
                                    cannotContinueAllocatingAgent = true;
                                }
                            }
                        }

                        // The reservation, the licence and the stage locks are all released and
                        // both selection dates cleared, so on its next visit the stage starts over
                        // from agent selection.
                        if (cannotContinueAllocatingAgent)
                        {
                            //restart stage and look for an agent/license again                            
                            stageQueueInfo.AgentSelectionDate = null;
                            _log.Debug("Stage Queue", "Releasing agent reservation for stage '{0}'", name);
                            serverAgentController.ReleaseReservation(stageId);

                            _log.Debug("Stage Queue", "freeing license for build '{0}'", buildId);
                            buildController.FreeLicence(buildId);

                            stageQueueInfo.ServerSharedResourceSelectionDate = null;

                            _log.Debug("Stage Queue", "releasing shared resource and variable locks for stage '{0}'", name);
                            serverAgentController.ReleaseSharedResourceAndVariableLocks(stage);
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Unlike the failure paths above, the exception path releases all of the
                        // build's shared resource and variable locks, not just this stage's, and
                        // drops the stage's requirements results.
                        _log.Debug("Stage Queue", "Releasing agent reservation for stage '{0}'", name);
                        serverAgentController.ReleaseReservation(stageId);
                        _log.Debug("Stage Queue", "freeing license for build '{0}'", buildId);
                        buildController.FreeLicence(buildId);
                        _log.Debug("Stage Queue", "releasing shared resource locks for build '{0}'", name);
                        buildManager.ReleaseSharedResourceAndVariableLocks(buildId);
                        serverAgentController.RemoveValidRequirementsResults(stageId);

                        // A database outage leaves the entry queued for a later pass. Any other
                        // exception errors the build and removes the entry.
                        if (ex.IsDatabaseUnavailable())
                        {
                            _log.Debug("Stage Queue", "Deferred selecting agent and licence for stage '{0}' - database unavailable; left on queue.", name);
                            return false;
                        }

                        _log.Error("Stage Queue", "Error selecting agent and licence : {0}", ex.ToDetailedString());
                        UpdateBuildStatus(buildId, BuildState.BuildError, "Error selecting agent and licence for stage '{0}': {1}", name, ex.Message);
                        lock (_queueLock)
                        {
                            _queuedStages.Remove(stageQueueInfo);
                        }

                        return false;

                    }
                    finally
                    {
                        _buildStatusMessageQueue.CompleteProcessing(); // agent selected and build license allocated - lets get final update out
                    }

                    _log.Debug("Stage Queue", "Licence allocated for stage '{0}' for build number {1} for configuration '{2}'. Resetting agent selection times", name, buildNumber, configurationName);
                    // Once a licence is granted, every entry in the snapshot becomes unchecked.
                    // With all keys equal to MinDateTimeLocal, the stable sort makes the next walk
                    // follow plain priority order.
                    ResetAgentSelectionTimes(orderedQueuedStages);

                    if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo))
                    {
                        return false;
                    }

                    if (!StartStage(session, buildManager, buildController, serverAgentController, stageQueueInfo, stage, buildId, serverRegisteredAgent))
                    {
                        return false;
                    }
                }
                finally
                {
                    // Runs on every exit, including the early returns, so pending changes in this
                    // session are saved.
                    if (session.Database.IsDirty())
                    {
                        session.Database.SaveChanges();
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// The inner loop calls AllocateLicence while executing builds are below the licence total
        /// and refreshes both counts after each refusal; a null answer stops the build. The outer
        /// loop then sleeps 100 ms and tries again. The awaiting-licence status is posted once per
        /// call, and the still-queued debug line every 5000 ms of waiting, because outputInterval
        /// drops by 100 per sleep, giving 50 sleeps. Cancellation is checked inside the inner loop
        /// and before and after each sleep.
        /// </summary>
        private bool AllocateLicense(ISession session, IBuildManager buildManager, IBuildController buildController, IServerAgentController serverAgentController, QueueInfo stageQueueInfo, Stage stage, string configurationName)
        {
            Build build = stage.Build;
            int buildId = build.Id;
            int buildNumber = build.BuildNumber;
            string name = stage.Name;

            bool allocateLicence = false;
            bool waitingForBuildLicense = false;
            int outputInterval = 5000;
            int lastExecutingBuildCount = -1;
            int lastBuildLicenceCount = -1;

            while (!allocateLicence)
            {
                int executingBuildCount = buildController.ExecutingBuildCount;
                int buildLicenceCount = buildController.TotalBuildLicences;

                // Logs only when the counts differ from the previous outer iteration. The -1
                // starting values make the first iteration always log.
                if (executingBuildCount != lastExecutingBuildCount || buildLicenceCount != lastBuildLicenceCount)
                {
                    _log.Debug("Stage Queue", "Check licence availability for stage '{0}' for build number {1} for configuration '{2}'. Executing build count is {3}. Total build licenses = {4}.",
                        name, buildNumber, configurationName, executingBuildCount, buildLicenceCount);
                }

                while (!allocateLicence && executingBuildCount < buildLicenceCount)
                {
                    _log.Debug("Stage Queue", "Allocating licence for stage '{0}' for build number {1} for configuration '{2}'. Executing build count is {3}. Total build licenses = {4}.",
                        name, buildNumber, configurationName, executingBuildCount, buildLicenceCount);

                    bool? canAllocateANewLicense = buildController.AllocateLicence(buildId);

                    if (canAllocateANewLicense == null)
                    {
                        StopBuild(buildId);
                        return false;
                    }
                    allocateLicence = canAllocateANewLicense.Value;

                    if (!allocateLicence)
                    {
                        executingBuildCount = buildController.ExecutingBuildCount;
                        buildLicenceCount = buildController.TotalBuildLicences;
                    }


                    if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo))
                    {
                        return false;
                    }
                }

                if (!allocateLicence)
                {
                    if (!waitingForBuildLicense)
                    {
                        // The text leaves out its first letter so each use can supply its own
                        // case. The status reads 'Build delayed as concurrent build limit
                        // reached…', and the log line starts 'Concurrent build limit reached…'.
                        var message = $"oncurrent build limit reached, with {executingBuildCount} running builds (licensed for up to {buildLicenceCount} concurrent builds).";
                        UpdateBuildStatus(buildId, BuildState.StageAwaitingLicence, $"Build delayed as c{message}");
                        _log.Warning("License", $"C{message}");
                        waitingForBuildLicense = true;
                    }

                    if (outputInterval <= 0)
                    {
                        _log.Debug("Stage Queue", "Stage '{0}'  for build number {1} for configuration '{2}' is on the queue and has been since {3}.", name, buildNumber, configurationName, build.StatusDateTime);
                        outputInterval = 5000;
                    }
                }

                if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo))
                {
                    return false;
                }
                Thread.Sleep(100);
                outputInterval -= 100;
                if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo))
                {
                    return false;
                }
                lastExecutingBuildCount = executingBuildCount;
                lastBuildLicenceCount = buildLicenceCount;
            }

            return true;
        }

        /// <summary>
        /// Removes the entry from the queue, rechecks cancellation with a refresh, and sets the
        /// stage's reserved agent. It then marks the stage and build StageReady, saves, and asks
        /// the build controller to start the stage, returning true only after that call. On an
        /// exception the reservation and licence are released, along with the build's locks when
        /// the build was read. A database outage puts the entry back on the queue, and anything
        /// else errors the build and removes the entry. The stage's requirements results are
        /// removed on every exit.
        /// </summary>
        private bool StartStage(ISession session, IBuildManager buildManager, IBuildController buildController, IServerAgentController serverAgentController, QueueInfo stageQueueInfo, Stage stage, int buildId, RegisteredAgent serverRegisteredAgent)
        {
            Build build = null;
            Guid stageId = stage.Id;

            try
            {
                build = stage.Build;
                int buildNumber = build.BuildNumber;
                string name = stage.Name;
                string configurationName = build.Configuration?.Name ?? string.Empty;

                _log.Debug("Stage Queue", "Stage '{0}' for build number {1} for configuration '{2}' is ready to go and has been removed from the stage queue.", name, buildNumber, configurationName);
                lock (_queueLock)
                {
                    _queuedStages.Remove(stageQueueInfo);
                }

                if (CheckIfBuildCancelled(session, buildController, buildManager, serverAgentController, stage, stageQueueInfo, true))
                {
                    return false;
                }

                _log.Debug("Stage Queue", "Assigning agent '{0}' to stage '{1}' for build number {2} for configuration '{3}'", serverRegisteredAgent.Hostname, name, buildNumber, configurationName);
                stage.ReservedAgent = serverRegisteredAgent;

                buildManager.UpdateStageStatus(stage, BuildState.StageReady, false);
                buildManager.UpdateStatus(build, BuildState.StageReady, "Agent '{0}' reserved and license allocated for stage '{1}'", serverRegisteredAgent.Hostname, name);
                _log.Debug("Stage Queue", "Saving changes");
                // Saved before StartStage so that the reserved agent and the StageReady state are
                // stored when the controller starts the stage.
                session.Database.SaveChanges();

                _log.Debug("Stage Queue", "Starting stage '{0}' for build number {1} for configuration '{2}'", name, buildNumber, configurationName);
                buildController.StartStage(buildId, stageId);

                return true;
            }
            catch (Exception ex) // handle the case where agent or configuration are changed in the configuration window immediately after the build is continued
            {
                serverAgentController.ReleaseReservation(stageId); // release agent reservation

                buildController.FreeLicence(buildId); // free licence
                
                if (build != null)
                {
                    buildManager.ReleaseSharedResourceAndVariableLocks(buildId); // release server shared resource locks (not done in earlier section that deals with just stage locks acquired by server)
                }

                if (ex.IsDatabaseUnavailable())
                {
                    // Database blipped: keep the stage queued to be retried once
                    // the connection is restored, rather than marking it Failed.
                    _log.Debug("Stage Queue", "Deferred starting stage - database unavailable; re-queued for retry.");
                    lock (_queueLock)
                    {
                        // Guarded so that a retry cannot add a duplicate entry; the re-added entry
                        // keeps its old check times.
                        if (!_queuedStages.Contains(stageQueueInfo))
                        {
                            _queuedStages.Add(stageQueueInfo);
                        }
                    }
                    return false;
                }

                _log.Error("Stage Queue", "Error while starting stage : {0}", ex.ToDetailedString());
                if (build != null)
                {
                    buildManager.UpdateStatus(build, BuildState.BuildError, "Error selecting agent and licence : {0}", ex.Message);
                }
                lock (_queueLock)
                {
                    _queuedStages.Remove(stageQueueInfo);
                }

                return false;
            }
            finally
            {
                serverAgentController.RemoveValidRequirementsResults(stageId);
            }
        }

        /// <summary>
        /// Overload that passes forceStateChange as false.
        /// </summary>
        private void UpdateBuildStatus(int buildId, BuildState newState, string messageFormat, params object[] args)
        {
            UpdateBuildStatus(buildId, newState, false, messageFormat, args);
        }

        /// <summary>
        /// Formats the text with string.Format and queues a BuildStatusMessage tagged 'Stage Queue'
        /// rather than updating the build directly. messageFormat is always treated as a format
        /// string, even with no args, so any literal braces in it must be doubled.
        /// </summary>
        private void UpdateBuildStatus(int buildId, BuildState newState, bool forceStateChange, string messageFormat, params object[] args)
        {
            var message = string.Format(messageFormat, args);
            var dto = new BuildStatusMessage(buildId, newState, message, "Stage Queue", forceStateChange, true);
            _buildStatusMessageQueue.Add(dto);
        }

        /// <summary>
        /// Builds one message from the agent errors and posts it only when it differs from the last
        /// text posted for the entry; a null or empty error list posts nothing. Braces in each
        /// error are doubled because UpdateBuildStatus runs the text through string.Format.
        /// Example: an error containing '{x}' becomes '{{x}}' here and prints as '{x}'.
        /// </summary>
        private void ReportAwaitingAgentStatus(QueueInfo stageQueueInfo, IList<string> errMessages, int buildId)
        {
            if (errMessages == null || !errMessages.Any())
            {
                return;
            }

            string message =
                "No agents are currently available to execute the stage.";
            foreach (var errMessage in errMessages)
            {
                message += $"\r\n{errMessage?.Replace("{", "{{")?.Replace("}", "}}")}";
            }

            if (message == stageQueueInfo.ErrorMessage)
            {
                return;
            }

            stageQueueInfo.ErrorMessage = message;
            UpdateBuildStatus(buildId, BuildState.StageAwaitingAgent, $"#HTML:{message}");
        }

        /// <summary>
        /// Clears all four check and selection times on each entry. This makes every entry
        /// unchecked for the 500 ms skip, for the pass-end test and for the least-recently-checked
        /// order.
        /// </summary>
        private static void ResetAgentSelectionTimes(QueueInfo[] orderedQueuedStages)
        {
            foreach (var info in orderedQueuedStages)
            {
                info.AgentsLastChecked = null;
                info.AgentSelectionDate = null;
                info.ServerSharedResourcesLastChecked = null;
                info.ServerSharedResourceSelectionDate = null;
            }
        }

        /// <summary>
        /// Decides whether the stage should wait for the entries above it. The result is false when
        /// there is at most one entry or the stage is first; otherwise only entries before the
        /// stage are scanned. With no selection date, any entry ahead gives true. With a date, an
        /// entry ahead needs a turn unless its agents were checked at or after the date, or its
        /// server locks were checked at or after the date and not acquired.
        /// </summary>
        private static bool ItemsHigherInQueueNeedChecking(QueueInfo[] orderedQueuedStages, Guid stageId, DateTime? currentItemAgentSelectedDate)
        {
            if (orderedQueuedStages.Length <= 1 || orderedQueuedStages[0].StageId == stageId)
            {
                return false;
            }

            bool queueNeedsChecking = false;
            foreach (var info in orderedQueuedStages)
            {
                if (info.StageId == stageId)
                {
                    break; //no more checking in the queue, if this info is reached
                }

                if (currentItemAgentSelectedDate == null)
                {
                    queueNeedsChecking = true;
                }
                else if ((info.AgentsLastChecked == null || info.AgentsLastChecked < currentItemAgentSelectedDate.Value) //if the agents havent been already checked from after the current one was checked (eg the stage has already missed out once and is being re-checked)
                   && (info.ServerSharedResourcesLastChecked == null //and the server shared resources havent been checked since the current agent was selected
                        || info.ServerSharedResourceSelectionDate != null || info.ServerSharedResourcesLastChecked.Value < currentItemAgentSelectedDate.Value))
                {
                    queueNeedsChecking = true;
                }

                if (queueNeedsChecking)
                {
                    break;
                }
            }
            return queueNeedsChecking;
        }

        /// <summary>
        /// Returns false for a null stage or build. Otherwise it cancels the build and returns true
        /// when the build is on the cancel list or, with refreshState, has been reloaded as
        /// stopping or terminated. It removes the given entry, or every entry of the build when
        /// info is null, clears the build from the cancel list, and calls CancelBuild on this
        /// thread.
        /// </summary>
        private bool CheckIfBuildCancelled(ISession session, IBuildController buildController, IBuildManager buildManager, IServerAgentController serverAgentController, Stage stage, QueueInfo info = null, bool refreshState = false)
        {
            if (stage == null)
            {
                return false;
            }

            Build build = stage.Build;
            if (build == null)
            {
                return false;
            }

            int buildId = build.Id;
            bool cancelBuild = CheckIfBuildIsOnCancelQueue(buildId);
            if (!cancelBuild && refreshState)
            {
                buildManager.Refresh(build);
                cancelBuild = build.State.IsStopping() || build.State.IsTerminated();
            }

            if (!cancelBuild)
            {
                return false;
            }

            List<QueueInfo> queuedStageInfos;
            lock (_queueLock)
            {
                queuedStageInfos = info == null
                    ? _queuedStages.Where(i => i.BuildId == buildId).ToList()
                    : new List<QueueInfo>(1) { info };
                foreach (var qi in queuedStageInfos)
                {
                    _queuedStages.Remove(qi);
                }
                _buildsToCancel.Remove(buildId);
            }

            // CancelBuild works on the build through this session's database, so a build that the
            // session does not hold is merged in first.
            if (!session.Database.Contains(build))
                build = session.Database.Merge(build);

            CancelBuild(buildManager, buildController, serverAgentController, build, queuedStageInfos);
            _log.Debug("Stage Queue", "Queued stage for build {0} was found in list of builds to cancel and is now cancelled", buildId);
            return true;
        }

        /// <summary>
        /// Used here and also passed as a delegate into agent selection and reservation.
        /// </summary>
        private bool CheckIfBuildIsOnCancelQueue(int buildId)
        {
            bool cancelBuild = false;
            lock (_queueLock)
            {
                cancelBuild = _buildsToCancel.Contains(buildId);
            }
            return cancelBuild;
        }

        #endregion

        #region IMessageConsumer Implementation
        /// <summary>
        /// All three consumers ignore the message contents and only call ForcePoll.
        /// </summary>
        public void Consume(RunningBuildRemovedMessage message)
        {
            ForcePoll();
        }

        public void Consume(BuildStateChangedMessage message)
        {
            ForcePoll();
        }
        public void Consume(AgentUpdatedMessage message)
        {
            ForcePoll();
        }
        #endregion

        #region IBuildStageQueue Implementation
        /// <summary>
        /// Only records the request, once per build. The queued entries are removed and the build
        /// cancelled by the next StopAnyCancelledBuilds or CheckIfBuildCancelled that sees the id.
        /// </summary>
        public void StopBuild(int buildId)
        {
            lock (_queueLock)
            {
                if (!_buildsToCancel.Contains(buildId))
                {
                    _log.Debug("Stage Queue", "Adding build {0} to cancel list for stage queue", buildId);
                    _buildsToCancel.Add(buildId);
                }
            }
            ForcePoll();
        }

        public override string Name => "Stage Queue";

        /// <summary>
        /// A build marked for cancellation still counts as on the queue until it is processed.
        /// </summary>
        public bool HasBuildOnQueue(int buildId)
        {
            lock (_queueLock)
            {
                return _buildsToCancel.Contains(buildId) || _queuedStages.Any(qi => qi.BuildId == buildId);
            }
        }
        #endregion
    }
}
