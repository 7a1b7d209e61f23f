/*
 * Builds paged queries for a configuration's or a changeset's builds, creates triggered builds and
 * prepares their repositories before handing them off for server-side initialisation.
 * CreateNewTriggeredBuild stores a new build with its quiet period, variables and changesets, and
 * pauses it when a license is missing. InitialiseTriggeredBuildRepositories works on a build that
 * must already be in the BuildInitialising state: it marks feature-branch or non-default-branch
 * use, optionally waits for the other repositories to be checked, attaches changesets and then
 * queues the build controller on a background task. While it waits, a cancellation source is kept
 * in _initBuilds under _initLock, keyed by build id, and removed again when the wait ends.
 */
namespace Continua.Modules.Builds
{
    using Continua.Modules.Builds.Repositories.Changesets;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using Continua.Modules.Builds.Common;
    using Continua.Modules.Builds.Enums;
    using Continua.Modules.Builds.Repositories;
    using Continua.Modules.Builds.Repositories.Branches;
    using Continua.Modules.Builds.Triggers;
    using Continua.Modules.Builds.Triggers.PlugIns;
    using Continua.Querying;
    using Continua.Shared;
    using Continua.Shared.Exceptions;
    using Continua.Shared.Extensions;
    using Continua.Shared.Logging;
    using Continua.Stepping.Variables.Descriptors;

    internal partial class BuildManager : IBuildManager
    {
        /// <summary>
        /// Rewrites any sort key that starts with "StartedBy" to sort on the starting user's first
        /// name, keeping the rest of the key. For example "StartedBy desc" becomes
        /// "StartedByUser.FirstName desc". The passed Paging object is changed in place, so the
        /// caller sees the rewritten Sort afterwards.
        /// </summary>
        public IPageableEnumeration<Build> GetBuildsForConfiguration(Guid configurationId, BuildFetchType fetchType, Paging paging)
            {
                if (!string.IsNullOrWhiteSpace(paging.Sort) && paging.Sort.StartsWith("StartedBy")) 
                {
                    // The suffix is whatever follows "StartedBy", such as a direction, and is
                    // carried over unchanged.
                    var suffix = paging.Sort.Substring("StartedBy".Length);
                    paging.Sort = "StartedByUser.FirstName" + suffix;
                }

                // Filter and sort go into the query; Paged then applies the page window to the
                // result.
                return GetBuildsForConfigurationQuery(configurationId, fetchType, paging.Filter, paging.Sort).Paged(paging);
            }

        /// <summary>
        /// Returns one page of builds that include the given changeset, ordered by start time. A
        /// null or empty configIds list applies no configuration filter. By default only builds
        /// that succeeded and whose summary state is Finished are returned.
        /// </summary>
        public IList<Build> GetBuildsForChangeset(Guid changesetId, Paging paging, List<Guid> configIds, bool successfulBuildsOnly = true)
        {
            var query = _session.Database.Query<Build>().Where(b => b.Changesets.Any(c => c.Changeset.Id == changesetId));

            if (configIds != null && configIds.Count > 0)
            {
                // configIds is non-empty here, so only builds of those configurations remain.
                query = query.Where(b => configIds.Contains(b.Configuration.Id));
            }

            if (successfulBuildsOnly)
            {
                // Both conditions must hold: a build flagged as successful but not yet Finished is
                // excluded.
                query = query.Where(b => b.BuildSuccess && b.SummaryState == BuildSummaryState.Finished);
            }

            // Ordering before Skip/Take keeps pages consistent. For example, SkipCount 20 and
            // PageSize 10 returns the 21st to 30th builds by start time.
            return query.OrderBy(x => x.Started).Skip(paging.SkipCount).Take(paging.PageSize).ToList();
        }

        /// <summary>
        /// Returns null without storing anything when the configuration is disabled. Otherwise it
        /// builds, inserts and saves a new build. If the license check fails it returns the build
        /// paused; if not, it publishes a state-changed message first.
        /// </summary>
        public Build CreateNewTriggeredBuild(Configuration configuration, Trigger trigger, IEnumerable<BuildChangesetAssociation> buildChangesets, Build triggeringBuild, int quietPeriodSeconds, DateTime quietPeriodEndTime, IDictionary<string, string> variables)
        {
            if (!configuration.Enabled)
            {
                return null;
            }

            RepositoryTriggerPlugIn plugin = null;
            string name = string.Empty;

            // Name and plug-in are only read when a trigger is given; the plug-in stays null
            // unless it is a repository trigger plug-in.
            if (trigger is object)
            {
                name = trigger.Name;
                plugin = trigger.PlugIn as RepositoryTriggerPlugIn;
            }

            Repository triggeringRepo = null;
            var onlyNotifyTriggeringUser = false;

            if (plugin is object)
            {
                onlyNotifyTriggeringUser = plugin.OnlyNotifyTriggeringUsers;

                var triggeringRepoId = plugin.RepositoryId;

                var repoManager = _session.Resolve<IRepositoryManager>();

                triggeringRepo = repoManager.GetRepositoryById(triggeringRepoId);

                // An archived triggering repository stops creation with a ValidationException
                // before any build is inserted.
                if (triggeringRepo.Archived)
                {
                    throw new ValidationException($"Repository '{triggeringRepo.Name}' has been archived");
                }
            }

            // The build is based on configuration.Latest. User and IP address are copied from the
            // triggering build when there is one. AccumulateChanges uses the trigger's explicit
            // True or False and otherwise falls back to the configuration's default.
            var newBuild = new Build(configuration.Latest)
            {
                UsesDefaultBranch = true,
                StartedByUser = triggeringBuild is object ? triggeringBuild.StartedByUser : null,
                StartedFromIPAddress = triggeringBuild is object ? triggeringBuild.StartedFromIPAddress : null,
                StartedByTrigger = trigger,
                StartedFromBuild = triggeringBuild,
                Priority = trigger.Priority,
                OnlyNotifyTriggeringUser = onlyNotifyTriggeringUser,
                TriggeringRepository = triggeringRepo,
                QuietPeriodLength = quietPeriodSeconds,
                AccumulateChanges = trigger.AccumulateChangesets switch
                {
                    TrueFalseDefault.True => true,
                    TrueFalseDefault.False => false,
                    _ => configuration.DefaultAccumulateChanges
                }
            };

            // Both conditions are needed. A negative length whose end time has already passed
            // still goes through StartQuietPeriod, as does any non-negative length.
            if (quietPeriodSeconds < 0 && quietPeriodEndTime > DateTime.UtcNow)
            {
                // If quiet period is set to -1 then the build states are going to be initialising and the configuration latest build threads
                // are going to be locked, therefore we can't use newBuild.StartQuietPeriod() as this will change the build/config state and the
                // configuration wont be unlocked until the end of the quiet period. An agent will not be assigned to the build otherwise.

                // This allows us to create the build that is actually residing in the configuration threads at the same time as initialise it
                newBuild.QuietPeriodExpiry = quietPeriodEndTime;
            }
            else
            {
                newBuild.StartQuietPeriod();
            }

            // Passed-in variables are stored with the masked flag false.
            if (variables is object)
            {
                _log.Debug("Build Manager", "Setting variables for triggered build {0}", newBuild.Id);

                foreach (var buildVariable in variables)
                {
                    newBuild.Variables.SetValue(buildVariable.Key, buildVariable.Value, false);
                }
            }

            // Trigger variables are expanded and set after the passed-in variables have been
            // written.
            if (trigger.TriggerVariables is object && trigger.TriggerVariables.Count > 0)
            {
                QueryExpansionEngine engine = null;
                QueryExpansionEngine narrowedEngine = null;

                // With a triggering build, expressions resolve against that build's variables and
                // descriptor. Otherwise they resolve against the configuration's namespace with a
                // root descriptor of id 0.
                if (triggeringBuild is object)
                {
                    var variablesNamespace = NamespaceDescriptor.NewFromNamespace(triggeringBuild.Variables);
                    var descriptor = Querying.RootDescriptorFactory.ForBuild(triggeringBuild, _serverInfo.HostUrl, _serverInfo.HostName);
                    engine = new QueryExpansionEngine(variablesNamespace, descriptor);
                    narrowedEngine = new QueryExpansionEngine(variablesNamespace, descriptor, returnMaskedStrings: true);
                }
                else
                {
                    var variablesNamespace = NamespaceDescriptor.NewFromNamespace(configuration.VariableNamespace);
                    var descriptor = new Shared.Descriptors.RootDescriptor(0, _serverInfo.HostUrl, _serverInfo.HostName);
                    engine = new QueryExpansionEngine(variablesNamespace, descriptor);
                    narrowedEngine = new QueryExpansionEngine(variablesNamespace, descriptor, returnMaskedStrings: true);
                }

                foreach (var triggerVariable in trigger.TriggerVariables)
                {
                    var triggerVariableValue = engine is null
                        ? triggerVariable.Value
                        : engine.Expand(triggerVariable.Value).ToString();

                    var triggerVariableNarrowedValue = narrowedEngine is null
                        ? triggerVariable.Value
                        : narrowedEngine.Expand(triggerVariable.Value).ToString();

                    // A value counts as narrowed when the masked expansion differs from the plain
                    // one and contains the asterisk mask. For example, a value built from a masked
                    // variable expands to its real text in one engine and to the mask in the
                    // other, so it is stored flagged.
                    var narrowed = narrowedEngine is object && triggerVariableValue != triggerVariableNarrowedValue && triggerVariableNarrowedValue.Contains("**********");

                    newBuild.Variables.SetValue(triggerVariable.Name, triggerVariableValue, narrowed);
                }
            }

            // Versioning is applied before the insert, so the stored build already carries its
            // version.
            ApplyVersioningToBuild(configuration, newBuild);

            // The build is inserted first; changesets attached below are persisted by the
            // SaveChanges that follows.
            _session.Database.Insert(newBuild);
            var count = 0;

            // Null or empty changeset input leaves count at zero and skips attaching.
            if (buildChangesets is object && buildChangesets.Count() > 0) // might be null if trigger doesn't care about changesets
            {
                foreach (var buildChangeset in buildChangesets)
                {
                    // Null changesets are skipped, and so are duplicates by changeset id. For
                    // example, three associations where two share a changeset id add two entries.
                    if (buildChangeset.Changeset is object && !newBuild.Changesets.Any(x => x.Changeset.Id == buildChangeset.Changeset.Id))
                    {
                        var repositoryName = string.Empty;
                        var path = string.Empty;
                        var revision = buildChangeset.Changeset.VCSRevision;

                        if (buildChangeset.Changeset.Branch is object)
                        {
                            path = buildChangeset.Changeset.Branch.Path;
                        }

                        if (buildChangeset.Changeset.Repository is object)
                        {
                            repositoryName = buildChangeset.Changeset.Repository.Name;
                        }

                        _log.Debug("Build Manager", "Adding changeset with revision '{0}' and branch '{1}' for repository '{2}' to build with id '{3}' for trigger '{4}' of configuration '{5}'", revision, path, repositoryName, newBuild.Id, name, configuration.Name);

                        // Each association is pointed at the new build before being added to its
                        // collection.
                        buildChangeset.Build = newBuild;

                        newBuild.Changesets.Add(buildChangeset);
                    }
                }

                // count reflects the distinct changesets actually attached and is only used in the
                // log line below.
                count = newBuild.Changesets.Count;
            }

            _session.Database.SaveChanges();
            _log.Debug("Build Manager", "Created build with id '{0}' for trigger '{1}' of configuration '{2}'. Number of build changesets is '{3}'", newBuild.Id, name, configuration.Name, count);

            // The license check runs after saving, so an unlicensed build still exists but is
            // paused, and no state-changed message is published for it.
            if (!MeetsLicenseRequirement(configuration))
            {
                UpdateStatus(newBuild, BuildState.PausedNoMatchingLicenseFeature, "Build has actions that require a license but no license was found.");

                return newBuild;
            }

            PublishStateChangedMessageForNewBuild(newBuild);

            return newBuild;
        }

        /// <summary>
        /// Expands a branch pattern against a variable namespace. A null namespace returns the
        /// expression unchanged with an empty error. Any exception becomes an empty expansion plus
        /// the exception message, so callers must check for an empty Expanded value instead of
        /// catching.
        /// </summary>
        public (string Expanded, string Error) ExpandConfigurationBranchExpression(Shared.Variables.VariableNamespace variableNamespace, string expression)
        {
            if (variableNamespace is null)
            {
                return (expression, string.Empty);
            }

            try
            {
                var descriptor = new Shared.Descriptors.RootDescriptor(0, _serverInfo.HostUrl, _serverInfo.HostName);

                // returnMaskedStrings is false, so masked variables expand to their real values
                // for matching.
                var engine = new QueryExpansionEngine(
                    NamespaceDescriptor.NewFromNamespace(variableNamespace),
                    descriptor,
                    returnMaskedStrings: false);

                var expanded = engine.Expand(expression).ToString();

                return (expanded, string.Empty);
            }
            catch (Exception ex)
            {
                return (string.Empty, ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when initialisation has been queued. Every false return leaves the
        /// build unqueued, and only some paths also decrement the build number and release shared
        /// resource and variable locks.
        /// </summary>
        public bool InitialiseTriggeredBuildRepositories(Build build, Configuration configuration, Trigger trigger, IEnumerable<BuildChangesetAssociation> buildChangesets, Dictionary<Guid, string> autoMatchedRepoBranches, Dictionary<Guid, string> autoMatchedRepoRevisions)
        {
            // If we cant find a configuration, bail
            if (configuration is null || !configuration.Enabled)
            {
                return false;
            }

            // The build is reloaded from the database so the state check below sees the current
            // state, not a stale copy.
            _session.Database.Refresh(build);
            var buildId = build.Id;

            // Only a build still in BuildInitialising is handled; any other state returns false
            // untouched.
            if (build.State != BuildState.BuildInitialising)
            {
                return false;
            }

            _log.Debug("Build Manager", "Initialising triggered build {0} for configuration '{1}' of project '{2}'", build.Id, configuration.Name, configuration.Project.Name);

            Repository triggeringRepo = null;
            RepositoryBranch triggeringChangesetBranch = null;

            var repoManager = _session.Resolve<IRepositoryManager>(false);

            // Feature-branch and default-branch decisions are made only when changesets were
            // supplied and the trigger uses a repository plug-in.
            if (buildChangesets is object && buildChangesets.Count() > 0)
            {
                if (trigger.PlugIn is RepositoryTriggerPlugIn plugin)
                {
                    _log.Debug("Build Manager", "Getting triggering repository for build {0}", buildId);

                    // When no triggering repository is found, the build number is given back and
                    // locks are released before returning false.
                    triggeringRepo = GetTriggeringRepository(buildChangesets, repoManager, plugin);
                    if (triggeringRepo is null)
                    {
                        DecrementBuildNumber(build);
                        ReleaseSharedResourceAndVariableLocks(buildId);

                        return false;
                    }

                    _log.Debug("Build Manager", "Triggering repository for build {0} is '{1}'", buildId, triggeringRepo.Name);

                    // The first association's changeset branch is taken as the triggering branch
                    // for all checks below.
                    triggeringChangesetBranch = buildChangesets.Select(x => x.Changeset.Branch).First();
                    _log.Debug("Build Manager", "First changeset branch for build {0} is '{1}'", buildId, triggeringChangesetBranch is object ? triggeringChangesetBranch.Path : null);

                    // TriggeringChangesetBranch always marks a feature-branch build.
                    // PatternMatchedBranches does so only when the branch is not the repository's
                    // default and the expanded pattern matches the path. For example, the pattern
                    // "^feature/" matches the path "feature/login".
                    if (plugin.TriggerBranchType == TriggerBranchType.TriggeringChangesetBranch)
                    {
                        _log.Debug("Build Manager", "Using feature branch for build {0}", buildId);

                        build.IsFeatureBranchBuild = true;
                    }
                    else if (!triggeringChangesetBranch.Path.Equals(triggeringRepo.DefaultBranchPath, StringComparison.OrdinalIgnoreCase) && plugin.TriggerBranchType == TriggerBranchType.PatternMatchedBranches)
                    {
                        var variableNamespace = configuration is object ? configuration.VariableNamespace : null;
                        var (Expanded, Error) = ExpandConfigurationBranchExpression(variableNamespace, plugin.BranchPattern);
                        var expandedBranchPattern = Expanded;
                        var errorExpandingBranchPattern = Error;

                        // An empty or failed expansion only logs a warning; the build is not
                        // marked as a feature-branch build and initialisation continues.
                        if (string.IsNullOrWhiteSpace(expandedBranchPattern))
                        {
                            var reason = !string.IsNullOrWhiteSpace(errorExpandingBranchPattern) ? errorExpandingBranchPattern : "Expression evaluates as an empty string";

                            _log.Warning("Build Manager", $"Invalid trigger branch pattern for trigger '{trigger.Name}' on configuration '{configuration.Name}' when initialising build {build.Version} : {reason}");
                        }
                        else if (System.Text.RegularExpressions.Regex.IsMatch(triggeringChangesetBranch.Path, expandedBranchPattern))
                        {
                            _log.Debug("Build Manager", "Using feature branch for build {0}", buildId);

                            build.IsFeatureBranchBuild = true;
                        }
                    }

                    // The default branch path comes from the first changeset's repository and may
                    // be null, in which case UsesDefaultBranch stays true.
                    var defaultBranchPath = buildChangesets.First().Changeset.Repository?.DefaultBranchPath;

                    // This compares the branch path with the default branch path.
                    if (!string.IsNullOrEmpty(defaultBranchPath) &&
                        !triggeringChangesetBranch.Path.Equals(defaultBranchPath, StringComparison.OrdinalIgnoreCase) &&
                        !plugin.TriggerBranchType.In(TriggerBranchType.DefaultBranch, TriggerBranchType.DefaultConfigurationMappedBranch))
                    {
                        _log.Debug("Build Manager", "Using default branch for build {0}", buildId);

                        build.UsesDefaultBranch = false;
                    }
                }
            }

            // check to see if we're still ok to associate all our build repositories
            if (!AssociateBuildRepositories(repoManager, configuration, build, trigger, triggeringChangesetBranch, autoMatchedRepoBranches, autoMatchedRepoRevisions))
            {
                return false;
            }

            // The triggering repository is removed from the ids to wait for, so only the other
            // enabled repositories are checked.
            var repositories = build.EnabledBuildRepositories.Select(br => br.Repository);
            var repositoryIds = repositories.Select(r => r.Id);
            if (triggeringRepo is object)
            {
                repositoryIds = repositoryIds.Where(id => id != triggeringRepo.Id);
            }

            var repositoryIdsList = repositoryIds.ToList();

            var repoError = false;
            var failedRepo = string.Empty;

            var changesetAssociation = trigger.ChangesetAssociation;

            // The forced check runs only when the trigger asks for it and at least one
            // non-triggering repository remains; otherwise the else branch below may associate
            // changesets directly.
            if (trigger.ForceRepositoryCheck && repositoryIdsList.Count > 0)
            {
                _log.Debug("Build Manager", "Waiting for {0} repositories to be initialised for build {1} ", repositoryIdsList.Count, buildId);
                UpdateStatus(build, build.State, "Waiting for repositories to be initialised");
                foreach (var repoId in repositoryIdsList)
                {
                    var repo = repositories.FirstOrDefault(x => x.Id == repoId);

                    // Errored repositories are reinitialised first; if one stays errored, the
                    // build is given the paused state with the message, its number is decremented
                    // and its locks are released.
                    if(repo is object && repo.IsErrored)
                    {
                        //Reinitialize
                        _log.Debug("Build Manager", "{0}, for build {1}", $"Repository '{repo.Name}' is in an error state... forcing re-check.", buildId);
                        UpdateStatus(build, build.State, $"Repository '{repo.Name}' is in an error state... forcing re-check.");

                        if (!repoManager.ReinitializeRepository(repo))
                        {
                            //Repo is in error state. Dont start the build.
                            string message = $"Trigger '{trigger.Name}' on Configuration '{configuration.Name}' failed to start build because the non-triggering Repository '{repo.Name}' was re-checked but is still in an error state.";
                            _log.Error("Build Manager", "{0} for build {1}", message, buildId);
                            UpdateStatus(build, BuildState.PausedNoMatchingLicenseFeature, message);
                            DecrementBuildNumber(build);
                            ReleaseSharedResourceAndVariableLocks(buildId);
                            return false;
                        }
                    }
                }

                // The monitor reports a failing repository through this callback; repoError is
                // checked only after the wait ends.
                System.Action<string> errorCallback = (string repoName) =>
                {
                    repoError = true;
                    failedRepo = repoName;
                };

                var lastMessage = string.Empty;

                // Status is updated only when the message changes, so repeated identical progress
                // messages produce one update.
                var waitingMessageCallback = new System.Action<string>((string message) =>
                {
                    if (message != lastMessage)
                    {
                        UpdateStatus(build, build.State, message);
                        lastMessage = message;
                    }
                });

                // The cancellation source is stored in _initBuilds under _initLock while waiting.
                // The finally block removes the entry found for this build and disposes that
                // source.
                var cts = new System.Threading.CancellationTokenSource();

                try
                {
                    lock (_initLock)
                    {
                        _initBuilds[buildId] = cts;
                    }

                    _log.Debug("Build Manager", "Waiting for {0} repositories to be checked for build {1} ", repositoryIdsList.Count, buildId);
                    UpdateStatus(build, build.State, "Waiting for repositories to be checked");
                    // The wait is bounded by the monitor using the build's creation time; it
                    // returns whether the repositories finished being checked.
                    var finished = _repositoryMonitor.WaitForRepositoriesToBeChecked(repositoryIdsList, errorCallback, waitingMessageCallback, cts, build.Created);

                    // A cancelled wait returns false at once; the finally block still cleans up
                    // the registration.
                    if (cts.IsCancellationRequested)
                    {
                        _log.Debug("Build Manager", "Build stopped while waiting for repositories to be checked for build {0} ", buildId);

                        return false;
                    }

                    // Changesets are associated only when the wait finished; otherwise control
                    // falls through to the repoError check.
                    if (finished)
                    {
                        _log.Debug("Build Manager", "Repositories have been checked. Associating changesets with the build {0}", buildId);
                        UpdateStatus(build, build.State, "Associating latest changesets with build.");
                        AssociateChangeSets(build, changesetAssociation);
                    }
                }
                finally
                {
                    lock (_initLock)
                    {
                        if (_initBuilds.TryGetValue(buildId, out cts))
                        {
                            _initBuilds.Remove(buildId);
                        }
                    }

                    cts?.Dispose();
                }
            }
            else if (repositories.Any())
            {
                _log.Debug("Build Manager", "Repositories not checked. Associating latest changesets with the build {0}", buildId);
                // Associate changesets with workspaces and update the build state accordingly.
                UpdateStatus(build, build.State, "Associating changesets with build.");
                AssociateChangeSets(build, changesetAssociation);
            }

            // A repository error reported during the wait undoes the build number and releases
            // locks before returning false.
            if (repoError)
            {
                DecrementBuildNumber(build);
                ReleaseSharedResourceAndVariableLocks(buildId);
                _log.Error("Build Manager", @"Trigger ""{0}"" on Configuration ""{1}"" failed to start build because the repository ""{2}"" has been in an error state for longer than 5 minutes.",
                    trigger.Name, configuration.Name, failedRepo);
                return false;
            }

            // Changes are saved before queuing, so the background session created below reads the
            // current build.
            _session.Database.SaveChanges();
            
            // Queue initialisation of the build

            _taskFactory.StartNew(
                x =>
                {
                    ((ILogger)x).Debug("Build Manager", "Initialising build {0} on server", buildId);

                    // The session is disposed when the lambda ends, after Initialise returns.
                    using var s = _sessionFactory.CreateSessionAsSystem();
                    (s.Resolve<IBuildController>(false)).Initialise(buildId, false);
                },
                _log
            )
            .ContinueWith(OnInitialiseBuildControllerTaskComplete, TaskContinuationOptions.ExecuteSynchronously);

            return true;
        }
    }
}
