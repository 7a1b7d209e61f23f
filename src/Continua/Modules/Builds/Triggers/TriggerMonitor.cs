/*
 * Polls build triggers in the background and queues builds for those that fire. Message handlers
 * record created, updated and deleted trigger ids and enabled or disabled configurations under
 * _lock, set _reloadTriggers and call ForcePoll. Each Monitor cycle then calls ConfigureTriggers
 * on the monitor thread to apply those pending changes to the in-memory lists. After that it
 * checks the async checkers and executes the sync triggers. On the first cycle every trigger is
 * loaded at once instead. Builds are queued as tasks on one shared task factory, each with its own
 * system session, so a failed queue attempt is logged and does not stop the cycle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Continua.Modules.Builds.API.Triggers;
using Continua.Shared.Application;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;

using Continua.Shared.Utils.Threading;

namespace Continua.Modules.Builds.Triggers
{
    class TriggerMonitor : BackgroundMonitor, IConsumerOf<EntityChangedMessage<Trigger>>, IConsumerOf<ConfigurationChangedMessage>
    {
        private readonly IMessageBroker _messaging;
        private readonly ISessionFactory _sessionFactory;

        /// <summary>
        /// Static, so every TriggerMonitor instance queues builds through the same scheduler, which
        /// is built with MaxQueueBuildThreads. The const can be used here even though it is
        /// declared further down.
        /// </summary>
        private static readonly TaskFactory _taskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(MaxQueueBuildThreads));

        /// <summary>
        /// Async checkers are polled on every cycle until Check reports completion; sync triggers
        /// are executed directly on every cycle.
        /// </summary>
        protected List<TriggerChecker> _asyncTriggerCheckers = new List<TriggerChecker>();
        protected List<TriggerInfo> _syncTriggers = new List<TriggerInfo>();

        /// <summary>
        /// Consume fills these three pending lists under _lock, and ConfigureTriggers drains them
        /// on the next cycle.
        /// </summary>
        private readonly List<Guid> _deletedTriggerIds = new List<Guid>();
        private readonly List<Guid> _changedTriggerIds = new List<Guid>();
        private List<Guid> _newTriggerIds = new List<Guid>();

        /// <summary>
        /// Starts true so the first cycle does a full load; nothing in this class sets it back to
        /// true.
        /// </summary>
        private bool _loadAllTriggers = true;
        private bool _reloadTriggers = true;
        /// <summary>
        /// Ids of configurations that were enabled and whose triggers still need loading.
        /// </summary>
        private List<Guid> _reloadForConfigs = new List<Guid>();

        private readonly object _lock = new object();
        /// <summary>
        /// Makes the first Monitor call wait 3000 ms once before doing any work.
        /// </summary>
        private bool _addDelay = true;
        private const int MaxQueueBuildThreads = 5;

        public TriggerMonitor(ILogger log, IMessageBroker messaging, ISessionFactory sessionFactory)
            : base(log)
        {
            _messaging = messaging;
            _sessionFactory = sessionFactory;
            SleepTime = 10000;
        }

        public override string Name
        {
            get { return "Trigger Monitor"; }
        }

        private void ConfigureTriggers()
        {
            if (_loadAllTriggers)
            {
                // On the very first cycle the list is empty. A full load never removes existing
                // checkers, because LoadAllTriggers skips ids that are already present.
                _asyncTriggerCheckers.Each(t => t.ResetState(false, false)); // need to reset all checker states

                lock (_lock)
                {
                    // Pending changes are discarded because the full load reads the current state
                    // anyway.
                    _newTriggerIds.Clear();
                    _changedTriggerIds.Clear();
                    _deletedTriggerIds.Clear();

                    LoadAllTriggers();

                    _reloadTriggers = false;
                    _loadAllTriggers = false;
                }

                return;
            }

            // Nothing is pending, so the lists are left as they are.
            if (!_reloadTriggers) return;

            lock (_lock)
            {
                // Snapshot of the configurations reloaded in this pass; only these ids are removed
                // from _reloadForConfigs afterwards.
                var localReloadForConfigs = _reloadForConfigs.ToList();

                this._log.Debug("Trigger Monitor", "Updating triggers: deleted={0}; changed={1}; created={2}", _deletedTriggerIds.Count(), _changedTriggerIds.Count(), _newTriggerIds.Count());

                var remove = new List<Guid>();
                var create = new List<Guid>();

                if (_deletedTriggerIds.Count > 0)
                    remove.AddRange(_deletedTriggerIds);

                if (_changedTriggerIds.Count > 0)
                {
                    // An updated trigger is dropped and rebuilt from fresh data. For example,
                    // changed = [X] gives remove = [X] and create = [X].
                    remove.AddRange(_changedTriggerIds);
                    create.AddRange(_changedTriggerIds);
                }

                if (_newTriggerIds.Count > 0)
                    create.AddRange(_newTriggerIds);

                // check if anything is to be removed
                if (RemoveChangedOrDeletedTriggers(remove))
                {
                    _changedTriggerIds.Clear();
                    _deletedTriggerIds.Clear();
                }

                // creates new triggers and updates changed triggers
                AddNewAndUpdatedTriggers(create);
                _newTriggerIds.Clear();

                if (localReloadForConfigs.Any())
                {
                    // Loads the triggers of the newly enabled configurations; triggers already in
                    // the lists are skipped by id.
                    LoadAllTriggers(localReloadForConfigs);
                    _reloadForConfigs.RemoveAll(x => localReloadForConfigs.Contains(x));
                }

                _reloadTriggers = false;
            }
        }

        protected override bool PauseWhenDatabaseUnavailable => true;
        protected override void Monitor()
        {
            if (_addDelay)
            {
                _addDelay = false;
                Thread.Sleep(3000);
                // Stops early if shutdown began during the initial delay.
                if (IsStopping)
                    return;
            }

            try
            {
                // Pending changes are applied first, so a trigger added or removed by a message
                // affects this same cycle.
                this.ConfigureTriggers();

                _log.Debug("Trigger Monitor", "Number of async trigger checkers is {0}", _asyncTriggerCheckers.Count);
                _asyncTriggerCheckers.Each(checker =>
                {
                    _log.Debug("Trigger Monitor", "Checking async trigger checker with trigger name {0}", checker.Trigger.Name);

                    // Check returning true means the checker has finished. Result then says
                    // whether it fired, and the state is reset either way so the checker starts
                    // again on the next cycle.
                    if (checker.Check())
                    {
                        if (checker.Result)
                            // queue build for trigger
                            QueueBuild(checker.Trigger.Id, checker.Trigger.LastTriggered);

                        // reset the trigger state
                        checker.ResetState(false, false);
                    }
                });

                _log.Debug("Trigger Monitor", "Number of sync triggers is {0}", _syncTriggers.Count);
                _syncTriggers.Each(trigger =>
                                    {
                                        _log.Debug("Trigger Monitor", "Executing sync trigger with name {0}", trigger.Name);

                                        // Sync triggers run on the monitor thread; a true result
                                        // queues a build.
                                        if (trigger.Execute())
                                            QueueBuild(trigger.Id, trigger.LastTriggered); // queue build for trigger
                                    });
            }
            catch (Exception exception)
            {
                // An exception from configuring, checking or executing aborts the rest of this
                // cycle. It is only logged, and the next cycle starts over.
                _log.Error("Trigger Monitor", "An error occurred while monitoring triggers: {0}", exception.ToDetailedString());
            }

        }


        private bool RemoveChangedOrDeletedTriggers(List<Guid> triggersToRemove)
        {
            // False only for an empty list, which tells the caller there was nothing to clear.
            if (triggersToRemove.Count == 0)
                return false;

            // remove any sync triggers
            foreach (var trigger in _syncTriggers.Where(x => triggersToRemove.Contains(x.Id)).ToList())
            {
                _log.Debug("Trigger Monitor", "Removing sync trigger with name {0}", trigger.Name);
                _syncTriggers.Remove(trigger);
            }

            // remove any async trigger checkers
            foreach (var tc in _asyncTriggerCheckers.Where(x => x.Trigger != null && triggersToRemove.Contains(x.Trigger.Id)).ToList())
            {
                _log.Debug("Trigger Monitor", "Removing async trigger checker for trigger with name {0}", tc.Trigger.Name);
                _asyncTriggerCheckers.Remove(tc);
            }

            return true;
        }

        private void AddNewAndUpdatedTriggers(List<Guid> triggersToCreate)
        {
            if (triggersToCreate.Count == 0)
                return;


            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var config = session.Resolve<IConfigurationManager>();
                // Only triggers returned by the configuration manager for these ids are added; ids
                // it does not return are simply not recreated.
                foreach (var trigger in config.GetEnabledTriggersToRun(triggersToCreate))
                {
                    var triggerId = trigger.Id;

                    // Plug-ins that do not implement IExecutableTriggerPlugin are ignored.
                    var executableTrigger = trigger.PlugIn as IExecutableTriggerPlugin;
                    if (executableTrigger == null)
                        continue;

                    if (executableTrigger.ExecuteAsynchronously)
                    {
                        _log.Debug("Trigger Monitor", "Creating async trigger with name {0}", trigger.Name);
                        // add it as a new checker
                        _asyncTriggerCheckers.Add(
                            new TriggerChecker(new TriggerInfo(trigger), _log));
                    }
                    else
                    {
                        _log.Debug("Trigger Monitor", "Creating sync trigger checker for trigger with name {0}", trigger.Name);
                        // The id check keeps a single TriggerInfo per sync trigger.
                        if (!_syncTriggers.Any(x => x.Id == triggerId))
                            _syncTriggers.Add(new TriggerInfo(trigger));
                    }

                }
            }
        }

        /// <summary>
        /// A null configIds is passed straight to GetTriggers for the full load; otherwise only the
        /// given configurations are read. Ids already held in either list are skipped, so repeated
        /// calls add nothing twice.
        /// </summary>
        protected virtual void LoadAllTriggers(List<Guid> configIds = null)
        {
            using (var session = _sessionFactory.CreateSessionAsSystem())
            {
                var config = session.Resolve<IConfigurationManager>();
                foreach (var executableTrigger in config.GetTriggers(configIds))
                {
                    var executor = executableTrigger.PlugIn as IExecutableTriggerPlugin;
                    if (executor == null)
                        continue;

                    if (executor.ExecuteAsynchronously)
                    {
                        if (_asyncTriggerCheckers.Any(tc => tc.Trigger.Id == executableTrigger.Id))
                            continue;

                        var tc = new TriggerChecker(new TriggerInfo(executableTrigger), _log);
                        _asyncTriggerCheckers.Add(tc);
                    }
                    else
                    {
                        if (_syncTriggers.Any(tc => tc.Id == executableTrigger.Id))
                            continue;

                        var tc = new TriggerInfo(executableTrigger);
                        _syncTriggers.Add(tc);
                    }
                }

            }
        }

        /// <summary>
        /// Returns as soon as the task is started. DoQueueBuild and SaveChanges run on the shared
        /// factory in a fresh system session, and faults are logged by the continuation instead of
        /// reaching Monitor.
        /// </summary>
        protected virtual void QueueBuild(Guid triggerId, DateTime? lastTriggered)
        {
            // do this on a separate task and log all errors
            _taskFactory.StartNew(() =>
                                    {
                                        using (var session = _sessionFactory.CreateSessionAsSystem())
                                        {
                                            TriggerController.DoQueueBuild(session, _log, triggerId, lastTriggered);
                                            session.Database.SaveChanges();
                                        }
                                    }).ContinueWith(task =>
                                    {
                                        // When no exception object is available, the fallback text
                                        // "Task is faulted." is logged instead.
                                        if (task.IsFaulted || task.Exception != null)
                                            _log.Error("Trigger Monitor", "Error while queuing build: {0}", task.Exception?.ToDetailedString() ?? "Task is faulted.");
                                    });

        }

        public override void OnApplicationStarting()
        {
            // Both subscriptions are registered before the base start-up runs.
            _messaging.Subscribe<EntityChangedMessage<Trigger>>(this);
            _messaging.Subscribe<ConfigurationChangedMessage>(this);


            base.OnApplicationStarting();
        }

        public override void OnApplicationStopping()
        {
            // Checker states are reset before the base stop logic runs.
            _asyncTriggerCheckers.Each(c => c.ResetState(false, false));

            base.OnApplicationStopping();
        }

        #region IConsumer implementation

        /// <summary>
        /// Ids are de-duplicated within each pending list, and Purged is handled the same as
        /// Deleted. Any other change type returns without setting _reloadTriggers or forcing a
        /// poll. ForcePoll is called after the lock is released.
        /// </summary>
        public void Consume(EntityChangedMessage<Trigger> message)
        {
            lock (_lock)
            {
                // determine the action. Either remove or add trigger
                switch (message.Change)
                {
                    case ChangeType.Updated:
                        if (!_changedTriggerIds.Contains(message.Id))
                            _changedTriggerIds.Add(message.Id);
                        break;

                    case ChangeType.Created:
                        if (!_newTriggerIds.Contains(message.Id))
                            _newTriggerIds.Add(message.Id);
                        break;

                    case ChangeType.Purged:
                    case ChangeType.Deleted:
                        if (!_deletedTriggerIds.Contains(message.Id))
                            _deletedTriggerIds.Add(message.Id);
                        break;

                    default:
                        return;
                }

                _reloadTriggers = true;
            }

            ForcePoll();
        }

        public void Consume(ConfigurationChangedMessage message)
        {
            lock (_lock)
            {
                // None returns without polling. Disabled queues every loaded trigger of that
                // configuration for removal, taking ids from both lists without de-duplication.
                // Enabled records the configuration so its triggers are loaded on the next pass.
                switch (message.EnabledChanged)
                {
                    case EnableChangeType.None:
                        return;

                    case EnableChangeType.Disabled:
                        var ids = _syncTriggers.Where(t => t.ConfigurationId == message.Id).Select(x => x.Id).ToList();
                        this._deletedTriggerIds.AddRange(ids);

                        ids = this._asyncTriggerCheckers.Where(t => t.Trigger.ConfigurationId == message.Id).Select(x => x.Trigger.Id).ToList();
                        this._deletedTriggerIds.AddRange(ids);

                        _reloadTriggers = true;
                        break;

                    case EnableChangeType.Enabled:
                        if (!_reloadForConfigs.Contains(message.Id))
                            _reloadForConfigs.Add(message.Id);

                        _reloadTriggers = true;
                        break;
                }
            }

            // The flag is read after the lock is released; it may also still be true from an
            // earlier, unprocessed message.
            if (_reloadTriggers)
            {
                ForcePoll();
            }
        }

        #endregion
    }
}
