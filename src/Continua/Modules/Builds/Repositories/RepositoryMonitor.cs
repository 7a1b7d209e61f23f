using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Shared.Application;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils.Threading;

namespace Continua.Modules.Builds.Repositories
{
    /// <summary>
    /// Holds a RepositoryChecker for each enabled repository and, on each pass, starts the checks
    /// that are due and persists the changesets of those that finished (the changeset update
    /// manager then publishes them to the triggers). Repository changes reach it as
    /// EntityChangedMessage and are applied on the monitor's thread. The application state is the
    /// running program's; a container built without the program has none.
    /// </summary>
    public class RepositoryMonitor : BackgroundMonitor, IRepositoryMonitor, IConsumerOf<EntityChangedMessage<Repository>>
    {
        private const int MaximumConcurrentChecks = 5;
        private const int DefaultIntervalInSeconds = 60;
        private const int MinutesErroredBeforeGivingUp = 5;

        private readonly ISessionFactory _sessionFactory;
        private readonly IMessageBroker _messaging;
        private readonly IApplicationState _applicationState;
        private readonly IServerInfo _serverInfo;
        private readonly DynamicSemaphore _semaphore = new DynamicSemaphore(MaximumConcurrentChecks);
        private readonly ConcurrentDictionary<Guid, RepositoryChecker> _checkers = new ConcurrentDictionary<Guid, RepositoryChecker>();
        private readonly ConcurrentDictionary<Guid, bool> _pollRequests = new ConcurrentDictionary<Guid, bool>();
        private readonly HashSet<Guid> _changedRepositoryIds = new HashSet<Guid>();
        private readonly object _lock = new object();
        private bool _loadAll = true;

        public RepositoryMonitor(ILogger log, ISessionFactory sessionFactory, IMessageBroker messaging, IServerInfo serverInfo, IApplicationState applicationState = null)
            : base(log)
        {
            _sessionFactory = sessionFactory;
            _messaging = messaging;
            _applicationState = applicationState;
            _serverInfo = serverInfo;
            SleepTime = 2000;
        }

        public override string Name => "Repository Monitor";

        protected override bool PauseWhenDatabaseUnavailable => true;

        public override void OnApplicationStarting()
        {
            _messaging.Subscribe<EntityChangedMessage<Repository>>(this);
            base.OnApplicationStarting();
        }

        public override void OnApplicationStopping()
        {
            _semaphore.SignalShutDown();
            base.OnApplicationStopping();
            foreach (var checker in _checkers.Values)
                checker.ResetState(true);
        }

        protected override void Monitor()
        {
            LoadCheckers();
            foreach (var checker in _checkers.Values.OrderByDescending(c => c.Priority).ToList())
            {
                if (IsStopping)
                    return;
                var id = checker.Repository.Id;
                // A poll asked for is kept until a check starts after it, so one asked for while a
                // check runs is not lost when that check finishes.
                var polled = _pollRequests.ContainsKey(id) && checker.State == RepositoryCheckerState.Idle;
                if (polled)
                    checker.IgnoreRepositoryIntervalOnce();
                if (checker.IsInDowntimePeriod() && !checker.Repository.IsUninitialised)
                    continue;
                if (checker.Check())
                    checker.PersistChanges(_sessionFactory);
                if (polled && checker.State == RepositoryCheckerState.Busy)
                    _pollRequests.TryRemove(id, out _);
            }
        }

        /// <summary>
        /// Replaces the checkers of the repositories that changed (all of them on the first pass);
        /// a repository that is gone, archived or disabled loses its checker.
        /// </summary>
        private void LoadCheckers()
        {
            List<Guid> ids;
            bool all;
            lock (_lock)
            {
                all = _loadAll;
                ids = _changedRepositoryIds.ToList();
                _loadAll = false;
                _changedRepositoryIds.Clear();
            }
            if (!all && ids.Count == 0)
                return;
            try
            {
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    var manager = session.Resolve<IRepositoryManager>();
                    var repositories = all ? manager.GetAllEnabledRepositories() : manager.GetRepositoriesInList(ids);
                    foreach (var id in all ? _checkers.Keys.ToList() : ids)
                    {
                        if (_checkers.TryRemove(id, out var old))
                            old.ResetState(true);
                    }
                    foreach (var repository in repositories)
                    {
                        _log.Debug(Name, "Monitoring repository '{0}'", repository.Name);
                        var context = RepositoryManager.NewContext(session, _sessionFactory, _serverInfo, repository);
                        _checkers[repository.Id] = new RepositoryChecker(_applicationState, _messaging, _serverInfo, context, repository, _log, _semaphore, DefaultIntervalInSeconds);
                    }
                }
            }
            catch
            {
                lock (_lock)
                {
                    _loadAll |= all;
                    _changedRepositoryIds.UnionWith(ids);
                }
                throw;
            }
        }

        public void Consume(EntityChangedMessage<Repository> message)
        {
            lock (_lock)
                _changedRepositoryIds.Add(message.Id);
            ForcePoll();
        }

        /// <summary>
        /// The repository is checked on the next pass, whatever its interval or polling type.
        /// </summary>
        public string InitiatePoll(Guid repositoryId)
        {
            _pollRequests[repositoryId] = true;
            var loaded = _checkers.TryGetValue(repositoryId, out var checker);
            if (!loaded)
            {
                lock (_lock)
                    _changedRepositoryIds.Add(repositoryId);
            }
            ForcePoll();
            return loaded
                ? $"Repository '{checker.Repository.Name}' will be checked for changes."
                : "The repository will be checked for changes once it has been loaded.";
        }

        /// <summary>
        /// Polls the repositories at once and waits until each has finished a check that began
        /// after the build was created. A repository errored for longer than five minutes is
        /// reported to onCheckFailed and ends the wait with false, as does cancellation.
        /// </summary>
        public bool WaitForRepositoriesToBeChecked(IList<Guid> repositoryIds, Action<string> onCheckFailed, Action<string> onWaitingOnRepository,
            CancellationTokenSource tokenSource, DateTime? buildStartTime)
        {
            foreach (var id in repositoryIds)
                InitiatePoll(id);
            var since = buildStartTime ?? DateTime.UtcNow;
            while (!tokenSource.IsCancellationRequested)
            {
                var waitingOn = repositoryIds.Select(id => _checkers.TryGetValue(id, out var c) ? c : null)
                    .Where(c => c == null || c.State != RepositoryCheckerState.Idle || c.LastFinished < since).ToList();
                if (waitingOn.Count == 0)
                    return true;
                foreach (var checker in waitingOn.Where(c => c != null))
                {
                    var repository = checker.Repository;
                    if (repository.IsErrored && (DateTime.Now - repository.GetErroredTime()).TotalMinutes > MinutesErroredBeforeGivingUp)
                    {
                        onCheckFailed(repository.Name);
                        return false;
                    }
                    onWaitingOnRepository($"Waiting for repository '{repository.Name}' to be checked");
                }
                tokenSource.Token.WaitHandle.WaitOne(1000);
            }
            return false;
        }

        public void UpdateCheckerDetails(List<RepositoryStatusDTO> repositoryStatusDtos)
        {
            foreach (var dto in repositoryStatusDtos)
                UpdateCheckerDetails(dto.Id, (inDowntime, lastChecked) => (dto.IsInDowntimePeriod, dto.LastChecked) = (inDowntime, lastChecked ?? dto.LastChecked));
        }

        public void UpdateCheckerDetails(List<RepositoryDTO> repositoryDtos)
        {
            foreach (var dto in repositoryDtos)
                UpdateCheckerDetails(dto.Id, (inDowntime, lastChecked) => (dto.IsInDowntimePeriod, dto.LastChecked) = (inDowntime, lastChecked ?? dto.LastChecked));
        }

        /// <summary>
        /// The checker knows whether the repository is in a downtime period now and when it was
        /// last checked (the database row lags behind a running check).
        /// </summary>
        private void UpdateCheckerDetails(Guid repositoryId, Action<bool, DateTime?> update)
        {
            if (_checkers.TryGetValue(repositoryId, out var checker))
                update(checker.IsInDowntimePeriod(), checker.Repository.RepoData.LastChecked);
        }

        public void SetCheckerState(Guid repositoryId, RepositoryCheckerState state) => throw new NotSupportedException();

        public void TerminateChecker(Guid repositoryId) => throw new NotSupportedException();

        public bool IsResetting(Guid repositoryId) => throw new NotSupportedException();
    }
}
