/*
 * Queues variable rename messages received from the message broker and rewrites references to the
 * old name on a single background worker. Consume enqueues and starts the worker; ProcessQueue
 * dequeues each item, picks configuration, project or application scope from which ids are set,
 * and calls the matching replace method, which updates counters on the shared in-progress record.
 * When an item ends, its record moves into a completed map keyed by scope, where
 * TryGetVariableReplacementProgress can still show it for a few seconds. A lock object guards the
 * queue and a reader-writer lock guards both progress fields; failed items are requeued for
 * further attempts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Continua.Projects;
using Continua.Variables;
using Continua.Core.Entities;
using Continua.Modules.Builds.Common.Services;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Services;
using Continua.Shared.Application;
using Continua.Shared.Exceptions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds.Variables
{
    public class VariableReferenceReplacementQueue : IStoppableSingleton, IVariableReferenceReplacementQueue, IConsumerOf<VariableNameChangedMessage>
    {
        private const string _logCategory = "Variable Reference Replacement Queue";
        /// <summary>
        /// Completed results stay visible to pollers for 8 seconds, or 12 when they carry an error,
        /// and are purged from memory after 20 seconds.
        /// </summary>
        private const int _completedStatusViewTimeoutInSeconds = 8;
        private const int _completedWithErrorStatusViewTimeoutInSeconds = 12;
        private const int _completedStatusPurgeTimeoutInSeconds = 20;

        /// <summary>
        /// Holds the last finished run per scope key; a later run for the same scope overwrites it.
        /// </summary>
        private readonly Dictionary<string, VariableReferenceProgress> _completedProgress = new Dictionary<string, VariableReferenceProgress>();

        /// <summary>
        /// Guards _queue; this lock and the reader-writer lock below are static, so all instances
        /// share them.
        /// </summary>
        private static readonly object _queueLock = new object();
        private readonly Queue<VariableNameChangedMessage> _queue = new Queue<VariableNameChangedMessage>();

        /// <summary>
        /// Guards _currentProgress and _completedProgress. NoRecursion means code already holding
        /// the write lock must not try to take it again, which is why the purge helper expects its
        /// caller to hold it.
        /// </summary>
        private static readonly ReaderWriterLockSlim _progressStatusLock = new ReaderWriterLockSlim(LockRecursionPolicy.NoRecursion);
        /// <summary>
        /// The item being worked on, null between items; the replace methods add to its counters
        /// directly, so they assume it has been set.
        /// </summary>
        private VariableReferenceProgress _currentProgress;

        /// <summary>
        /// Read and written only through Interlocked, so the background task and
        /// callers agree on whether a worker is running.
        /// </summary>
        private int _internalProcessingFlag; // 0 = false (default), 1 = true

        private readonly ISessionFactory _sessionFactory;
        private readonly ILogger _log;
        private readonly VariableReplacer _variableReplacer = new VariableReplacer();

        /// <summary>
        /// Subscribing here is what routes each VariableNameChangedMessage to Consume.
        /// </summary>
        public VariableReferenceReplacementQueue(ILogger log, ISessionFactory sessionFactory, IMessageBroker messaging)
        {
            _log = log;
            _sessionFactory = sessionFactory;

            messaging.Subscribe<VariableNameChangedMessage>(this);
        }

        private bool Processing
        {
            // Compare-exchange of 1 with 1 changes nothing but returns the current value
            // atomically, serving as a fenced read.
            get => Interlocked.CompareExchange(ref _internalProcessingFlag, 1, 1) == 1;
            set => Interlocked.Exchange(ref _internalProcessingFlag, (value ? 1 : 0));
        }

        /// <summary>
        /// Once disposed, any later attempt to take the reader-writer lock throws
        /// ObjectDisposedException.
        /// </summary>
        public void OnApplicationStopping()
        {
            _progressStatusLock?.Dispose();
        }

        /// <summary>
        /// Configuration wins over project: ids (P, C) give Configuration:C, (P, null) give
        /// Project:P, and no ids give Global.
        /// </summary>
        private string GetProgressKey(Guid? projectId = null, Guid? configurationId = null)
        {
            if (configurationId != null)
            {
                return $"Configuration:{configurationId.Value}";
            }

            if (projectId != null)
            {
                return $"Project:{projectId.Value}";
            }

            return "Global";
        }

        /// <summary>
        /// Looks in three places in order: a queued item for exactly this scope, the running item,
        /// and a recently completed item. Returns false with null output when none applies.
        /// </summary>
        public bool TryGetVariableReplacementProgress(out VariableReferenceProgress variableReferenceProgress, Guid? projectId = null, Guid? configurationId = null)
        {
            var result = false;
            variableReferenceProgress = null;

            // Attempt to load the current queue details
            lock (_queueLock)
            {
                if (_queue.Count > 0)
                {
                    // Both ids must match exactly, so a project-level query with a null
                    // configuration does not match configuration-level items of that project.
                    var first =
                        _queue.FirstOrDefault(qi => qi.ProjectId == projectId && qi.ConfigurationId == configurationId);
                    if (first != null)
                    {
                        variableReferenceProgress = new VariableReferenceProgress(first.OldVariableName,
                            first.NewVariableName);

                        variableReferenceProgress.InQueue = true;
                        variableReferenceProgress.ErrorMessage = first.ErrorMessage;
                        result = true;
                    }

                    // Polling also restarts the worker if items are waiting and none is running;
                    // StartProcessing only schedules a task, so calling it under the queue lock
                    // does not wait on that task.
                    if (!Processing)
                    {
                        StartProcessing();
                    }
                }
            }

            var key = GetProgressKey(projectId, configurationId);
            _progressStatusLock.EnterReadLock();
            try
            {
                // A queued match keeps its own names and gains QueueDetails describing the rename
                // now running; otherwise the caller gets a clone, so the worker's later writes do
                // not show through.
                if (_currentProgress != null && _currentProgress.Key == key)
                {
                    if (result)
                    {
                        variableReferenceProgress.QueueDetails = $"'{_currentProgress.OldVariableName}' to '{_currentProgress.NewVariableName}'";
                    }
                    else
                    {
                        variableReferenceProgress = _currentProgress.Clone();
                    }

                    result = true;
                }
                else if (!result)
                {
                    // Completed records are shown only when nothing queued or running matched.
                    // Example: one that finished 10 seconds ago is shown if it has an error (limit
                    // 12) and hidden if not (limit 8).
                    if (_completedProgress.TryGetValue(key, out var progress))
                    {
                        if (progress.Completed.HasValue)
                        {
                            var maxTimeToView = string.IsNullOrWhiteSpace(progress.ErrorMessage) ? _completedStatusViewTimeoutInSeconds : _completedWithErrorStatusViewTimeoutInSeconds;
                            if ((DateTime.UtcNow - progress.Completed.Value).TotalSeconds < maxTimeToView)
                            {
                                variableReferenceProgress = progress.Clone();
                                result = true;
                            }
                        }
                    }
                }
            }
            finally
            {
                _progressStatusLock.ExitReadLock();
            }
            
            return result;
        }

        /// <summary>
        /// The purge waits at most 1000 ms for the write lock and is skipped if it cannot get it;
        /// StartProcessing then does nothing if a worker is already running.
        /// </summary>
        public void Consume(VariableNameChangedMessage message)
        {
            lock (_queueLock)
            {
                _queue.Enqueue(message);
            }

            WithProgressStatusWriteLock(PurgeCompletedProgressRequiresWriteLock, 1000);

            StartProcessing();
        }

        /// <summary>
        /// The check and the set are one atomic step, so only one caller at a time can start a
        /// worker; each dequeue is still done under the queue lock.
        /// </summary>
        private void StartProcessing()
        {
            // A non-zero old value means another worker already owns the flag.
            if (Interlocked.CompareExchange(ref _internalProcessingFlag, 1, 0) != 0)
            {
                return;
            }

            // Start processing on new thread.
            Task.Run(() =>
            {
                // Start process loop
                ProcessQueue();

                // No longer processing.
                Processing = false;
            }).ContinueWith(task =>
            {
                // No longer processing.
                Processing = false;

                // The continuation runs whether or not the task failed; if ProcessQueue throws,
                // the reset inside the task is skipped, so this one clears the flag before the
                // fault is logged.
                if (task.IsFaulted || task.Exception != null)
                {
                    var error = task.Exception?.ToDetailedString() ?? "Task is faulted.";
                    _log.Error(_logCategory, $"Error while processing variable reference replacement queue: {error}");
                }
            });
        }

        /// <summary>
        /// Caller must already hold the write lock. Keys are copied to a list first so entries can
        /// be removed while iterating; entries with no completion time are removed too.
        /// </summary>
        private void PurgeCompletedProgressRequiresWriteLock()
        {
            foreach (string key in _completedProgress.Keys.ToList())
            {
                var progressItem = _completedProgress[key];
                if (!progressItem.Completed.HasValue || (DateTime.UtcNow - progressItem.Completed.Value).TotalSeconds > _completedStatusPurgeTimeoutInSeconds)
                {
                    _completedProgress.Remove(key);
                }
            }
        }

        /// <summary>
        /// With a positive timeout the action is silently skipped if the lock is not obtained in
        /// time; with zero it waits indefinitely.
        /// </summary>
        private void WithProgressStatusWriteLock(Action action, int timeout = 0)
        {
            if (timeout > 0)
            {
                if (!_progressStatusLock.TryEnterWriteLock(timeout))
                {
                    return;
                }
            }
            else
            {
                _progressStatusLock.EnterWriteLock();
            }

            try
            {
                action.Invoke();
            }
            finally
            {
                _progressStatusLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Runs on the worker task and is the only place items are dequeued; Dequeue is reached
        /// only after a count check under the lock found items waiting.
        /// </summary>
        private void ProcessQueue()
        {
            var any = false;
            lock (_queueLock)
            {
                any = _queue.Count > 0;
            }

            while (any)
            {
                VariableNameChangedMessage queueItem;

                // Get item from queue
                lock (_queueLock)
                {
                    queueItem = _queue.Dequeue();
                }

                // A null entry ends the whole loop, leaving any later items for the next worker
                // start.
                if (queueItem == null)
                {
                    break;
                }

                Stopwatch sw = Stopwatch.StartNew();

                // Reset here and recomputed from the queue count once this item is done.
                any = false;

                // Retries travels with the message, so a requeued item keeps its attempt count.
                int retries = queueItem.Retries;
                var projectId = queueItem.ProjectId;
                var configurationId = queueItem.ConfigurationId;
                var oldVariableName = queueItem.OldVariableName;
                var newVariableName = queueItem.NewVariableName;
                var key = GetProgressKey(projectId, configurationId);
                var errorMessage = string.Empty;
                try
                {
                    // The running record is published before any work starts so pollers can see it
                    // and the replace methods have a record to add counts to.
                    WithProgressStatusWriteLock(() =>
                    {
                        _currentProgress = new VariableReferenceProgress(oldVariableName, newVariableName);
                        _currentProgress.Key = key;
                    });

                    // No project id means an application-wide rename; a project id without a
                    // configuration id means project scope; both ids mean a single configuration.
                    if (queueItem.ProjectId == null)
                    {
                        ReplaceAllApplicationVariableReferences(oldVariableName, newVariableName);
                    }
                    else if (queueItem.ConfigurationId == null)
                    {
                        ReplaceAllProjectVariableReferences(projectId.Value, oldVariableName, newVariableName);
                    }
                    else
                    {
                        ReplaceAllConfigurationVariableReferences(configurationId.Value, oldVariableName, newVariableName);
                    }
                }
                catch (Exception e)
                {
                    errorMessage = e.Message;
                    // Retries 0 and 1 requeue the item at the back of the queue, so an item
                    // starting at zero gets at most three attempts; on the third failure the error
                    // is logged and kept on the completed record.
                    if (retries < 2)
                    {
                        // Retry
                        queueItem.ErrorMessage = errorMessage;
                        queueItem.Retries++;

                        lock (_queueLock)
                        {
                            _queue.Enqueue(queueItem);
                        }

                        // Indicate that we should continue
                        any = true;

                        // The abandoned attempt leaves no completed record; pollers see the error
                        // through the queued item's ErrorMessage instead.
                        WithProgressStatusWriteLock(() =>
                        {
                            _currentProgress = null;
                        });

                        continue;
                    }

                    _log.Error(_logCategory, $"An error occurred while replacing variable references from '{oldVariableName}' to '{newVariableName}: {e.Message}");
                }

                // Reached after success or the final failure: stamps time, error and completion,
                // files the record under its scope key, clears the running slot and purges expired
                // entries while still holding the write lock.
                WithProgressStatusWriteLock(() =>
                {
                    _currentProgress.ElapsedMilliseconds = sw.ElapsedMilliseconds;
                    _currentProgress.ErrorMessage = errorMessage;
                    _currentProgress.Completed = DateTime.UtcNow;

                    _completedProgress[key] = _currentProgress;

                    _currentProgress = null;

                    // Clear out completed status
                    PurgeCompletedProgressRequiresWriteLock();
                });

                lock (_queueLock)
                {
                    any = _queue.Count > 0;
                }
            }
        }

        /// <summary>
        /// Works in one system session: rewrites the configuration itself, then each repository
        /// fetched with the Stage type for that configuration, saving only where something changed.
        /// The path list holds the Configuration scope name followed by an empty entry.
        /// </summary>
        public void ReplaceAllConfigurationVariableReferences(Guid configurationId, string oldVariableName, string newVariableName)
        {
            using (ISession session = _sessionFactory.CreateSessionAsSystem())
            {
                var configurationManager = session.Resolve<IConfigurationManager>();

                var configuration = configurationManager.GetConfigurationById(configurationId);

                var variableReferencePath = new List<string>()
                {
                    VariableScope.Configuration.ToString(),
                    string.Empty
                };

                var replaced = _variableReplacer.ReplaceAllConfigurationVariableReferences(session, configuration, oldVariableName, newVariableName, variableReferencePath);
                if (replaced > 0)
                {
                    configurationManager.SaveConfiguration(configuration);
                    // Assignment rather than addition, since this is the first count added for the
                    // item.
                    _currentProgress.NumberOfReferencesReplaced = replaced;
                }

                // Now do all repositories in the configuration
                var repositoryManager = session.Resolve<IRepositoryManager>();
                var repositoryFetchOptions = new RepositoryFetchOptions
                {
                    Type = RepositoryFetchOptions.FetchType.Stage,
                    ConfigurationId = configurationId
                };

                foreach (var repository in repositoryManager.GetRepositories(repositoryFetchOptions))
                {
                    var repositoriesReplaced = _variableReplacer.ReplaceAllVariableReferencesInRepository(repository, oldVariableName, newVariableName, variableReferencePath);
                    _currentProgress.NumberOfReferencesReplaced += repositoriesReplaced;
                    if (repositoriesReplaced > 0)
                    {
                        session.Database.SaveChanges();
                    }
                }

                // Set to 1, not incremented, as this method covers a single configuration.
                _currentProgress.NumberOfConfigurationsProcessed = 1;
            }
        }


        /// <summary>
        /// An unknown project id returns without error, so the item is recorded as completed with
        /// no failure.
        /// </summary>
        public void ReplaceAllProjectVariableReferences(Guid projectId, string oldVariableName, string newVariableName)
        {
            using (ISession session = _sessionFactory.CreateSessionAsSystem())
            {
                var projectManager = session.Resolve<IProjectManager>();

                Project project;
                if (!projectManager.TryGetProjectById(projectId, out project))
                {
                    return;
                }

                ReplaceAllProjectVariableReferences(session, project, oldVariableName, newVariableName);
            }
        }

        /// <summary>
        /// Builds the scope-name path: Application first when called for an application-wide
        /// rename, then Project unless the project itself has a variable with the old name. Each
        /// configuration gets a copy with Configuration and an empty entry added when neither
        /// project nor configuration has that name; the project path gets its own empty entry only
        /// after the loop, so those copies never contain it.
        /// </summary>
        public void ReplaceAllProjectVariableReferences(ISession session, Project project, string oldVariableName,
            string newVariableName, bool includeApplicationLevelVariables = false)
        {
            if (project == null)
            {
                return;
            }

            List<string> projectVariableReferencePath = new List<string>();
            if (includeApplicationLevelVariables)
            {
                projectVariableReferencePath.Add(VariableScope.Application.ToString());
            }

            var existsInProject = project.Variables.Exists(oldVariableName);
            if (!existsInProject)
            {
                projectVariableReferencePath.Add(VariableScope.Project.ToString());
            }


            var repositoryManager = session.Resolve<IRepositoryManager>();
            var fetchOptions = new RepositoryFetchOptions
            {
                Type = RepositoryFetchOptions.FetchType.Project,
                ProjectId = project.Id
            };

            // Split below: repositories tied to a listed configuration go with it, and those with
            // no configuration id are handled after the project variables.
            var repositories = repositoryManager.GetRepositories(fetchOptions);

            var configurationManager = session.Resolve<IConfigurationManager>();

            foreach (var configuration in configurationManager.GetConfigurationsByProjectId(project.Id))
            {
                // Example: application rename, name defined nowhere below: configuration path is
                // Application, Project, Configuration, empty; project path is Application,
                // Project, empty.
                var configurationVariableReferencePath = new List<string>(projectVariableReferencePath);
                if(!existsInProject && !configuration.VariableNamespace.Exists(oldVariableName)) {
                    configurationVariableReferencePath.Add(VariableScope.Configuration.ToString());
                    configurationVariableReferencePath.Add(string.Empty);
                }


                var replaced = _variableReplacer.ReplaceAllConfigurationVariableReferences(session, configuration, oldVariableName, newVariableName, configurationVariableReferencePath);
                // Counts are added even when zero, unlike the saves, which happen only on changes.
                _currentProgress.NumberOfReferencesReplaced += replaced;
                if (replaced > 0)
                {
                    configurationManager.SaveConfiguration(configuration);
                }

                foreach (var repository in repositories.Where(r => r.Configuration?.Id == configuration.Id))
                {
                    var repositoriesReplaced = _variableReplacer.ReplaceAllVariableReferencesInRepository(repository, oldVariableName, newVariableName, configurationVariableReferencePath);
                    _currentProgress.NumberOfReferencesReplaced += repositoriesReplaced;
                    if (repositoriesReplaced > 0)
                    {
                        session.Database.SaveChanges();
                    }
                }

                _currentProgress.NumberOfConfigurationsProcessed++;
            }


            projectVariableReferencePath.Add(string.Empty);
            
            // Now replace project variable references
            var projectReferencesReplaced = _variableReplacer.ReplaceAllProjectVariableReferences(project, oldVariableName, newVariableName, projectVariableReferencePath);
            _currentProgress.NumberOfReferencesReplaced += projectReferencesReplaced;
            if (projectReferencesReplaced > 0)
            {
                session.Database.SaveChanges();
            }

            // Now also do repositories that don't have a configuration
            foreach (var repository in repositories.Where(r => (r.Configuration?.Id).IsNullOrEmpty()))
            {
                // Repositories with a null or empty configuration id use the project path,
                // including its trailing empty entry.
                var repositoriesReplaced = _variableReplacer.ReplaceAllVariableReferencesInRepository(repository, oldVariableName, newVariableName, projectVariableReferencePath);
                if (repositoriesReplaced >= 1)
                {
                    session.Database.SaveChanges();
                    _currentProgress.NumberOfReferencesReplaced += repositoriesReplaced;
                }
            }

            // Counted only for a non-null project that reached the end; a missing project returns
            // earlier without counting.
            _currentProgress.NumberOfProjectsProcessed++;
        }

        /// <summary>
        /// Processes every project from GetProjectList with application-level paths, then global
        /// repositories, then the application namespace itself, all in one system session.
        /// </summary>
        public void ReplaceAllApplicationVariableReferences(string oldVariableName, string newVariableName)
        {
            using (ISession session = _sessionFactory.CreateSessionAsSystem())
            {
                var projectManager = session.Resolve<IProjectManager>();
                var repositoryManager = session.Resolve<IRepositoryManager>();
                var namespaceManager = session.Resolve<IVariableNamespaceManager>();

                var allProjects = projectManager.GetProjectList(true);

                var variablesFetchOptions = new RepositoryFetchOptions() { Type = RepositoryFetchOptions.FetchType.Global };
                var globalRepositories = repositoryManager.GetRepositories(variablesFetchOptions);
                
                var appVariableReferencePath = new List<string>
                {
                    VariableScope.Application.ToString(),
                    string.Empty
                };

                // First do all the project vars
                foreach (var project in allProjects)
                {
                    // Passing true puts the Application scope at the head of each project's paths.
                    ReplaceAllProjectVariableReferences(session, project, oldVariableName, newVariableName, true);
                }

                // Now do all application level repositories
                foreach (var repository in globalRepositories)
                {
                    var repositoriesReplaced = _variableReplacer.ReplaceAllVariableReferencesInRepository(repository, oldVariableName, newVariableName, appVariableReferencePath);
                    if (repositoriesReplaced >= 1)
                    {
                        session.Database.SaveChanges();
                        _currentProgress.NumberOfReferencesReplaced += repositoriesReplaced;
                    }
                }

                // Now do the application level variables
                var appNamespace = namespaceManager.GetApplicationNamespace();
                var applicationReferencesReplaced = _variableReplacer.ReplaceAllApplicationVariableReferences(appNamespace, oldVariableName, newVariableName, appVariableReferencePath);
                _currentProgress.NumberOfReferencesReplaced += applicationReferencesReplaced;
                if (applicationReferencesReplaced > 0)
                {
                    session.Database.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Snapshot of one rename's counters and status; the worker mutates it in place while
        /// running.
        /// </summary>
        public class VariableReferenceProgress
        {
            public VariableReferenceProgress(string oldVariableName, string newVariableName)
            {
                NewVariableName = newVariableName;
                OldVariableName = oldVariableName;
            }

            public string NewVariableName { get; set; }
            public string OldVariableName { get; set; }
            public string Key { get; set; }
            public int NumberOfReferencesReplaced { get; set; }
            public int NumberOfProjectsProcessed { get; set; }
            public int NumberOfConfigurationsProcessed { get; set; }
            public DateTime? Completed { get; set; }
            public string ErrorMessage { get; set; }
            public bool InQueue { get; set; }
            public string QueueDetails { get; set; }
            public long ElapsedMilliseconds { get; set; }

            /// <summary>
            /// Copies every property into a new instance so callers outside the lock get values
            /// that the worker cannot change afterward.
            /// </summary>
            public VariableReferenceProgress Clone()
            {
                return new VariableReferenceProgress(OldVariableName, NewVariableName)
                {
                    NumberOfReferencesReplaced = NumberOfReferencesReplaced,
                    NumberOfProjectsProcessed = NumberOfProjectsProcessed,
                    NumberOfConfigurationsProcessed = NumberOfConfigurationsProcessed,
                    Key = Key,
                    Completed = Completed,
                    ErrorMessage = ErrorMessage,
                    InQueue = InQueue,
                    QueueDetails = QueueDetails,
                    ElapsedMilliseconds = ElapsedMilliseconds
                };
            }
        }

        /// <summary>
        /// The member names are turned into strings with ToString and used as entries in reference
        /// paths.
        /// </summary>
        private enum VariableScope
        {
            Configuration, Project, Application
        }
    }
}
