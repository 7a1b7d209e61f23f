/*
 * Lets trigger plug-ins act on one trigger and its configuration: queue builds, disable the
 * trigger, work out repository branches, check repositories and changeset files, expand query
 * expressions and look for existing builds. Changeset builds are queued on the calling thread, and
 * non-changeset builds are queued on a task from the injected TaskFactory. Both build paths run
 * TriggerController through the session factory and retry when the error message mentions a
 * deadlock. The other operations resolve managers from the shared _session on each call. The
 * branch methods chain: GetDefaultMappedBranch uses the configuration's per-repository mapping
 * first and falls back to GetDefaultBranch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.PropertyCollectors;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Querying;
using Continua.Shared.Descriptors;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Utils;
using Continua.Stepping.Variables.Descriptors;

namespace Continua.Modules.Builds.Triggers
{
    public class TriggerMessageContext : ITriggerMessageContext
    {
        /// <summary>
        /// Defaults to -1 when no triggering build is supplied; it is only forwarded to
        /// QueueBuildNonChangeSet.
        /// </summary>
        private readonly int _triggeringBuildId;
        private readonly Trigger _trigger;
        private readonly ISession _session;
        private readonly TaskFactory _taskFactory;
        private readonly ISessionFactory _sessionFactory;
        private readonly ILogger _log;

        /// <summary>
        /// The loops run while retryAttempt &lt;= 3, so a build is attempted at most four times,
        /// with waits of 300, 600, 900 and 1200 ms after successive deadlocks.
        /// </summary>
        private const int MaxDeadlockRetryAttempts = 3;

        /// <summary>
        /// Used only by ExpandQueryExpression to build the RootDescriptor; both default to empty
        /// strings.
        /// </summary>
        private readonly string _serverHostUrl;
        private readonly string _serverHostName;

        /// <summary>
        /// Both dictionaries may be null; they are only handed on, unchanged, to
        /// QueueBuildNonChangeSet.
        /// </summary>
        private readonly Dictionary<Guid, string> _autoMatchedRepoBranches;
        private readonly Dictionary<Guid, string> _autoMatchedRepoRevisions;

        /// <summary>
        /// Only stores its arguments; nothing is validated, so a null trigger or session fails
        /// later in the methods that dereference them without a null check.
        /// </summary>
        public TriggerMessageContext(Trigger trigger, ISession session, ISessionFactory sessionFactory, TaskFactory taskFactory, ILogger log, string hostUrl = "", string hostName = "", int triggeringBuildId = -1, Dictionary<Guid, string> autoMatchedRepoBranches = null, Dictionary<Guid, string> autoMatchedRepoRevisions = null)
        {
            _trigger = trigger;
            _session = session;
            _sessionFactory = sessionFactory;
            _taskFactory = taskFactory;
            _log = log;
            _triggeringBuildId = triggeringBuildId;
            _serverHostUrl = hostUrl;
            _serverHostName = hostName;
            _autoMatchedRepoBranches = autoMatchedRepoBranches;
            _autoMatchedRepoRevisions = autoMatchedRepoRevisions;
        }


        /// <summary>
        /// Returns Guid.Empty when either the trigger or its configuration is null.
        /// </summary>
        public Guid GetTriggerConfigurationId()
        {
            var id = _trigger?.Configuration?.Id;
            if (id is null)
            {
                return Guid.Empty;
            }

            return id.Value;
        }


        /// <summary>
        /// Runs on the caller's thread and does not return until queuing has succeeded, failed or
        /// used up its deadlock retries.
        /// </summary>
        public void StartBuild(ChangesetDTO changesetDTO)
        {
            var triggerId = _trigger.Id;

            // Pending changes in this session are saved first because the build is queued through
            // _sessionFactory rather than through _session.
            if (_session.Database.IsDirty())
            {
                _log.Debug("TriggerMessageContext", "Saving changes after handling new changeset message for trigger with id '{0}' and name '{1}'", _trigger.Id, _trigger.Name);
                _session.Database.SaveChanges();
            }

            var retryAttempt = 0;
            var success = false;
            while (!success && retryAttempt <= MaxDeadlockRetryAttempts)
            {
                try
                {
                    var startType = retryAttempt > 0 ? "Restarting" : "Starting";
                    _log.Debug("TriggerMessageContext", ">>{0} - TriggerController - {1} build from changeset", DateTime.Now.Ticks, startType );

                    // success is set whether this returns true or false; a false result only skips
                    // the "Finished" debug line and is not retried.
                    if (TriggerController.QueueBuildForChangeset(triggerId, changesetDTO, _sessionFactory, _log))
                    {
                        _log.Debug("TriggerMessageContext", ">>{0} - TriggerController - Finished build from changeset", DateTime.Now.Ticks);
                    }

                    success = true;
                }
                catch (Exception ex)
                {
                    // && binds tighter than ||, so this matches an AggregateException with any
                    // flattened inner message containing "deadlock", or any exception whose own
                    // message contains it, ignoring case.
                    if (ex is AggregateException aggEx && aggEx.Flatten().InnerExceptions.Any(e => e.Message.ToLower().Contains("deadlock")) ||
                        (ex.Message != null && ex.Message.ToLower().Contains("deadlock")))
                    {
                        retryAttempt++;

                        // Linear back-off: attempt n waits 300 × n ms before the loop condition is
                        // checked again.
                        System.Threading.Thread.Sleep(300 * retryAttempt);
                        continue;
                    }

                    // Any other error is logged and ends the loop; it is not rethrown, so the
                    // caller never sees it.
                    _log.Error("Build Trigger", "Error triggering build with trigger '" + _trigger?.Name + "' of configuration '"
                                                + _trigger?.Configuration?.Project?.Name + " : " + _trigger?.Configuration?.Name
                                                + "' from changeset '" + changesetDTO.RepositoryChangeId + "' with comment '" + changesetDTO.Comment + "' for repository '"
                                                + changesetDTO.RepositoryName + "'. Details: " + ex.ToDetailedString());
                    break;
                }
            }
        }


        /// <summary>
        /// Returns as soon as the task is scheduled; queuing and its deadlock retries happen on the
        /// task.
        /// </summary>
        public void StartBuild(int sharedResourceLockShelfId)
        {
            // The lambda captures these locals, but _log, _sessionFactory and _trigger are still
            // read through this when the task runs.
            var triggerId = _trigger.Id;
            var triggeringBuildId = _triggeringBuildId;

            var autoMatchedRepoBranches = _autoMatchedRepoBranches;

            var autoMatchedRepoRevisions = _autoMatchedRepoRevisions;

            _taskFactory.StartNew(() =>
                                  {
                                      var retryAttempt = 0;
                                      var success = false;
                                      while (!success && retryAttempt <= MaxDeadlockRetryAttempts)
                                      {
                                          try
                                          {
                                              var startType = retryAttempt > 0 ? "Restarting" : "Starting";

                                              _log.Debug("TriggerMessageContext", ">>{0} - TriggerController - {1} non-changeset build on thread {2}", DateTime.Now.Ticks, startType, System.Threading.Thread.CurrentThread.ManagedThreadId);

                                              // The return value is not checked, so any call that
                                              // does not throw counts as success.
                                              TriggerController.QueueBuildNonChangeSet(triggerId, _sessionFactory, _log, triggeringBuildId, autoMatchedRepoBranches, autoMatchedRepoRevisions, sharedResourceLockShelfId);

                                              _log.Debug("TriggerMessageContext", ">>{0} - TriggerController - Finished non-changeset build on thread {1}", DateTime.Now.Ticks, System.Threading.Thread.CurrentThread.ManagedThreadId);

                                              success = true;
                                          }
                                          catch (Exception ex)
                                          {
                                              if (ex is AggregateException aggEx && aggEx.Flatten().InnerExceptions.Any(e =>  e.Message.ToLower().Contains("deadlock")) ||
                                                  (ex.Message != null && ex.Message.ToLower().Contains("deadlock")))
                                              {
                                                  retryAttempt++;

                                                  System.Threading.Thread.Sleep(300 * retryAttempt);
                                                  continue;
                                              }

                                              _log.Error("Build Trigger", "Error triggering non-changeset build with trigger '" + _trigger?.Name + "' of configuration '"
                                                                          + _trigger?.Configuration?.Project?.Name + " : " + _trigger?.Configuration?.Name + "'. Details: " + ex.ToDetailedString());
                                              break;
                                          }
                                      }
                                  }).ContinueWith(OnStartBuildTaskComplete, TaskContinuationOptions.ExecuteSynchronously);
        }


        /// <summary>
        /// Reports exceptions that escape the task body's own catch block, such as one thrown while
        /// logging or sleeping there.
        /// </summary>
        private void OnStartBuildTaskComplete(Task task)
        {
            if (task.Exception != null)
            {
                _log.Error("Build Trigger", "Error triggering build. Message: {0}", task.Exception.ToDetailedString());
            }
            else if (task.IsFaulted)
            {
                _log.Error("Build Trigger", "Error triggering build. Message: Task is faulted");
            }
        }


        /// <summary>
        /// Clears the flag on the in-memory trigger, then persists the change by saving the whole
        /// owning configuration through the configuration manager.
        /// </summary>
        public void DisableTrigger()
        {
            _trigger.Enabled = false;
            
            var configurationManager = _session.Resolve<IConfigurationManager>();
            configurationManager.SaveConfiguration(_trigger.Configuration, false, ChangeType.Updated, EnableChangeType.None, true, false);
        }


        /// <summary>
        /// True only when the repository's plug-in is a BranchAwareVersionControlPlugIn whose
        /// IgnoreBranches is false; every other plug-in type gives false.
        /// </summary>
        public bool IsBranchAware(Guid repositoryId)
        {
            var repositoryManager = _session.Resolve<IRepositoryManager>();
            var repository = repositoryManager.GetRepositoryById(repositoryId, true);

            var branchAwarePlugin = repository.PlugIn as API.Repositories.BranchAwareVersionControlPlugIn;

            return branchAwarePlugin != null && !branchAwarePlugin.IgnoreBranches;
        }


        /// <summary>
        /// A branch-aware plug-in that ignores branches does not take the first path, so it is
        /// treated like any other plug-in and gets a branch only if it also implements
        /// ISingleBranchRepositoryPlugIn.
        /// </summary>
        public string GetDefaultBranch(Guid repositoryId)
        {
            var repositoryManager = _session.Resolve<IRepositoryManager>();
            var repository = repositoryManager.GetRepositoryById(repositoryId, true);

            // If it's a branch-aware version control system, use its monitored or default branch
            if (repository.PlugIn is API.Repositories.BranchAwareVersionControlPlugIn branchAwareVersionPlugIn && !branchAwareVersionPlugIn.IgnoreBranches)
            {
                // With SingleBranch monitoring the monitored Branch wins and DefaultBranch is the
                // fallback; any other monitor type reverses that. For example, Branch "dev" and
                // DefaultBranch "main" give "dev" for SingleBranch and "main" otherwise.
                return branchAwareVersionPlugIn.BranchMonitorType switch
                {
                    API.Repositories.BranchMonitorType.SingleBranch => branchAwareVersionPlugIn.Branch ?? branchAwareVersionPlugIn.DefaultBranch,
                    _ => branchAwareVersionPlugIn.DefaultBranch ?? branchAwareVersionPlugIn.Branch
                };
            }
            // Otherwise it may be a single branch repository that is not branch aware
            if (repository.PlugIn is API.Repositories.ISingleBranchRepositoryPlugIn nonVersionControlPlugIn)
            {
                return nonVersionControlPlugIn.Branch;
            }

            // Repositories whose plug-ins are neither branch-aware nor single-branch reach this
            // exception, so callers may need to check IsBranchAware or catch it.
            throw new Exception("Only branch-aware or single branch repositories have a default branch");
        }


        /// <summary>
        /// Order of precedence: the configuration's branch expression, then its explicit default
        /// branch path, then the repository's own default from GetDefaultBranch, which can throw.
        /// </summary>
        public string GetDefaultMappedBranch(Guid repositoryId)
        {
            var repositoryManager = _session.Resolve<IRepositoryManager>();
            var configurationManager = _session.Resolve<IConfigurationManager>();
            var buildManager = _session.Resolve<IBuildManager>();

            // The three managers are already resolved before this check, so a null trigger still
            // resolves them but returns an empty string.
            if (_trigger == null)
            {
                return string.Empty;
            }
            var configuration = _trigger.Configuration;
            // Only the first non-null entry for this repository is used; duplicate entries are
            // ignored.
            var defaultRepoBranch = configuration.DefaultRepositoryBranches.FirstOrDefault(r => r != null && r.RepositoryId == repositoryId);
            string evaluatedMappedBranch = null;
            if (defaultRepoBranch != null)
            {
                // If using expression, see if the expression is defined and evaluates to a valid value
                if (!string.IsNullOrWhiteSpace(defaultRepoBranch.DefaultBranchExpression))
                {
                    var mappedBranchExpression = defaultRepoBranch.DefaultBranchExpression;
                    (evaluatedMappedBranch, string expressionErrorMessage) = buildManager.ExpandConfigurationBranchExpression(configuration.VariableNamespace, mappedBranchExpression);
                    // A blank expansion is logged as a warning rather than thrown, and the code
                    // then falls through to the explicit default branch below.
                    if(string.IsNullOrWhiteSpace(evaluatedMappedBranch))
                    {
                        var repositoryName = repositoryManager.GetRepositoryById(repositoryId, false)?.Name ?? $"with id {repositoryId}";
                        // When the engine gave no error text, the warning says the expression
                        // evaluated to an empty string.
                        var messageDetails = string.IsNullOrWhiteSpace(expressionErrorMessage) ? "Expression evaluates as an empty string" : expressionErrorMessage ?? "";
                        _log.Warning("Build Manager", "Invalid trigger branch pattern for trigger '" + _trigger.Name + "' on configuration '" + configuration.Name + "' when matching with changeset branch for repository " + repositoryName + ": " + messageDetails);
                    }
                }
                // Or if using explicit default branch
                if (string.IsNullOrWhiteSpace(evaluatedMappedBranch))
                {
                    evaluatedMappedBranch = defaultRepoBranch.DefaultBranch?.Path;
                }
            }
            // Only null falls back to the repository default. For example, an explicit path of ""
            // with no expression returns "", while a blank expansion and a null path fall back to
            // GetDefaultBranch.
            if (evaluatedMappedBranch != null)
            {
                return evaluatedMappedBranch;
            }
            return GetDefaultBranch(repositoryId);
        }


        /// <summary>
        /// False when the trigger is null, and also when its configuration is null, because a null
        /// id never equals a Guid.
        /// </summary>
        public bool IsThisTriggerForConfiguration(Guid configurationId)
        {
            if (_trigger != null)
            {
                return _trigger?.Configuration?.Id == configurationId;
            }
            return false;
        }


        /// <summary>
        /// Only repository triggers are checked; every other trigger plug-in reports true.
        /// </summary>
        public bool ConfigurationContainsRepository(Guid configId)
        {
            // Look at Configuration Repositories, and see if this one is included, if it's associated with this trigger only
            var containsRepo = true;
            if (_trigger.PlugIn is RepositoryTriggerPlugIn repoTrigger)
            {
                // configId is used only when the trigger has no configuration loaded.
                var configuration = _trigger.Configuration ?? _session.Resolve<IConfigurationManager>().GetConfigurationById(configId, false, true);
                // Archived repositories do not count, so a trigger whose repository has been
                // archived in the configuration gives false.
                containsRepo = configuration.Repositories.Any(x => x.Id == repoTrigger.RepositoryId && !x.Archived);
            }

            return containsRepo;
        }


        /// <summary>
        /// Resolves the changeset manager from this session and passes all arguments through
        /// unchanged.
        /// </summary>
        public bool CheckChangesetFilesMatchTriggerPatterns(Guid changesetId, TriggerFileChangeAction[] triggerOnlyOnFileChangeTypes, IEnumerable<string> fileIncludePatterns, IEnumerable<string> fileExcludePatterns, bool ignoreCase, RepoTriggerFileExcludeType excludeWhere)
        {
            var changesetManager = _session.Resolve<IChangesetManager>();
            return changesetManager.CheckChangesetFilesMatchTriggerPatterns(changesetId, triggerOnlyOnFileChangeTypes, fileIncludePatterns, fileExcludePatterns, ignoreCase, excludeWhere);
        }


        /// <summary>
        /// For example, trigger "Nightly" on configuration "Main" in project "Web" gives "'Nightly'
        /// of configuration '&lt;link tag for Main&gt;' (project 'Web')"; without a configuration
        /// the text after the quoted name is empty.
        /// </summary>
        public string TriggerDescriptionWithConfigLink
        {
            get
            {
                if (_trigger == null)
                {
                    return "(null)";
                }
                var triggerExplanation = string.Empty;
                if (_trigger.Configuration != null)
                {
                    var configLink = Link.Tag(2001, _trigger.Configuration.Id, _trigger.Configuration.Name);
                    triggerExplanation = "of configuration '" + configLink + "'";
                    if (_trigger.Configuration.Project != null)
                    {
                        triggerExplanation += " (project '" + _trigger.Configuration.Project.Name + "')";
                    }
                }
                return "'" + _trigger.Name + "' " + triggerExplanation;
            }
        }


        /// <summary>
        /// Expands against the trigger configuration's variable namespace, with the host URL and
        /// name held by this context as the root.
        /// </summary>
        public string ExpandQueryExpression(string expression, bool throwOnError = true)
        {
            var rootDescriptor = new RootDescriptor(0, _serverHostUrl, _serverHostName, false);
            Continua.Shared.Variables.VariableNamespace variableNamespace = _trigger?.Configuration?.VariableNamespace;
            // Without a trigger, configuration or namespace the expression is returned unexpanded,
            // and throwOnError has no effect.
            if (variableNamespace == null)
                return expression;
            return new Continua.Querying.QueryExpansionEngine(NamespaceDescriptor.NewFromNamespace(variableNamespace, true), rootDescriptor, null, false, true, null).Expand(expression, throwOnError).ToString();
        }


        /// <summary>
        /// Returns false without querying when there is no configuration id.
        /// </summary>
        public bool BuildAlreadyExistsForChangeset(ChangesetDTO changeset, bool thisTriggerOnly)
        {
            Guid configurationId = this._trigger?.Configuration?.Id ?? Guid.Empty;
            if (configurationId == Guid.Empty)
                return false;
            IConfigurationManager service = this._session.Resolve<IConfigurationManager>(false);
            var changeId = changeset.RepositoryChangeId;
            Guid? triggerId;
            // When thisTriggerOnly is false the service gets a null trigger id; otherwise it gets
            // this trigger's id, which is non-null here because a null trigger has already
            // returned false above.
            if (!thisTriggerOnly)
            {
                triggerId = new Guid?();
            }
            else
            {
                Trigger trigger = this._trigger;
                triggerId = trigger != null ? new Guid?(trigger.Id) : new Guid?();
            }
            return service.BuildAlreadyExistsForChangeset(configurationId, changeId, triggerId);
        }
    }
}
