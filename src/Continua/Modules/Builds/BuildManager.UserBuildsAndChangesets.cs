/*
 * Creates manually started builds and then prepares them in the background. The public entry
 * method stores a new build with its versioning, variables, comment and per-repository revision,
 * branch or tag, then queues a task that works only from the build id. That task registers a
 * cancellation source in the shared `_initBuilds` map under `_initLock`, opens a system session,
 * can wait for repositories to be checked, associates changesets and hands the build to the build
 * controller. `StopBuildInitialization` cancels that source only while it is registered.
 * Separately, build-completed triggers are run for a finishing build, and the shared-resource-lock
 * conditions that apply to a build are gathered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Continua;
using Continua.Common;
using Continua.Comments;
using Continua.Core.Entities;
using Continua.Core.EntityInterfaces;
using Continua.Membership;
using Continua.Modules.Builds.EventHandlers;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.SharedResourceLocks;
using Continua.Modules.Builds.Triggers;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Utils;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Enums;
using Continua.Shared.Extensions;

namespace Continua.Modules.Builds
{
    internal partial class BuildManager : IBuildManager
    {
        #region User Build Methods

        /// <summary>
        /// Has three outcomes: null for a null or disabled configuration; the stored build already
        /// set to BuildError when the license check fails, with no variables, comment or
        /// repositories attached; otherwise the build, returned as soon as initialisation is
        /// queued, so its changesets are not yet associated when the caller gets it.
        /// </summary>
        public Build CreateNewUsersBuild(Configuration configuration, User user, BuildPriority priority, IDictionary<string, string> variables, 
            BuildChangesetAssociationOptions associationOptions, IDictionary<Guid, ChangesetIdentifier> repositoryChangesetIdentifiers, 
            string comment, bool forceRepositoryCheck, bool accumulateChanges, bool skipQueueConditions, string clientIpAddress)
        {
            _authorizationManager.EnsureHasAllPermissions(configuration, "Builds.Start");

            // A disabled configuration gives null rather than an exception, so callers must handle
            // a null build.
            if (configuration == null || !configuration.Enabled)
                return null;

            _log.Debug("Build Manager", "Creating new manual build for configuration '{0}' of project '{1}' for user '{2}'", configuration.Name, configuration.Project.Name, user.UserName);

            var build = new Build(configuration.Latest)
            {
                UsesDefaultBranch = true,
                StartedByUser = user,
                StartedFromIPAddress = clientIpAddress,
                Priority = priority,
                AccumulateChanges = accumulateChanges
            };

            // Versioning is applied before the first insert so that the stored record already
            // carries the build number that the next log line reports.
            ApplyVersioningToBuild(configuration, build);

            _session.Database.Insert(build);
            _log.Debug("Build Manager", "Storing new build with id '{0}' and build number '{1}' for configuration '{2}' of project '{3}' for user '{4}'", build.Id, build.BuildNumber, configuration.Name, configuration.Project.Name, user.UserName);
            // This first save persists the build before the state-changed message is published and
            // before the license check can mark it as errored.
            _session.Database.SaveChanges();

            PublishStateChangedMessageForNewBuild(build);

            //see if we actually have all the licenses we need for the given build.
            if (!MeetsLicenseRequirement(configuration))
            {
                // Returning here skips everything below, so an unlicensed build keeps no
                // workspace, repositories or background initialisation.
                UpdateStatus(build, BuildState.BuildError, "Build has actions that require a license but no license was found.");
                return build;
            }

            if (variables != null)
            {
                _log.Debug("Build Manager", "Setting variables for build {0}", build.Id);

                foreach (var variable in variables)
                {
                    build.Variables.SetValue(variable.Key, variable.Value);
                }
            }

            if (!String.IsNullOrEmpty(comment))
            {
                // The limit is 10240 characters: a comment of exactly 10240 is kept as is, while a
                // 12000-character one is cut by Truncate with a trailing '…' marker and a warning
                // is logged.
                if (comment.Length > 10240)
                {
                    _log.Warning("Build Manager", "Build comment is longer than maximum of {0} characters and will be truncated.", 10240);
                    comment = comment.Truncate(10240, "…");
                }

                _log.Debug("Build Manager", "Setting comment for build {0}: {1}", build.Id, comment);
                build.Comments.Add(new Comment(user, comment));
            }

            // Archived repositories are left out, but disabled ones stay in and become build
            // repositories without a branch. The query is deferred and is enumerated twice, once
            // by Count and once by the mapping.
            var currentRepositories = configuration.Repositories.Where(x => !x.Archived);
            _log.Debug("Build Manager", "'{0}' repositories found for build {1}", currentRepositories.Count(), build.Id);

            var entityRepositories = MapRepositoriesToBuildRepositories(build, currentRepositories, repositoryChangesetIdentifiers);
            build.BuildRepositories.AddRange(entityRepositories);

            build.Workspace = new Workspace(build);

            // Pairs of repository id and branch are ordered by id before hashing, so the same
            // repositories on the same branches give the same hash whatever order
            // BuildRepositories holds them in.
            build.RepoBranchHashCode = build.BuildRepositories.Select(br => new { RepoId = br.Repository.Id, Branch = br.Branch }).OrderBy(x => x.RepoId).GetSequenceHashCode();

            // The second save must happen before the task is queued, because the task reloads the
            // build by id in its own session and would otherwise miss the repositories, variables
            // and comment.
            _session.Database.SaveChanges();

            // Only build.Id crosses into the task, since the entity belongs to this session.
            // InitialiseUsersBuildRepositories catches its own exceptions, so the continuation
            // reports only faults raised outside that call.
            _taskFactory.StartNew(() => {
                _log.Debug("Build Manager", "Initialising build {0}", build.Id);
                InitialiseUsersBuildRepositories(associationOptions, build.Id, forceRepositoryCheck, skipQueueConditions);
            }).ContinueWith(OnInitialiseBuildTaskComplete, TaskContinuationOptions.ExecuteSynchronously);

            return build;
        }

        /// <summary>
        /// Produces one BuildRepository for each input repository, disabled ones included. For an
        /// enabled repository the order of precedence is: a non-blank user-supplied revision,
        /// branch or tag; then the configuration default branch; then the repository's
        /// DefaultBranchPath; then no branch at all. For example, with no user value, an empty
        /// configuration default and a repository default of "main", Branch becomes "main", and its
        /// display name is looked up or else falls back to "main".
        /// </summary>
        private IEnumerable<BuildRepository> MapRepositoriesToBuildRepositories(Build build, IEnumerable<Repositories.Repository> repositories, IDictionary<Guid, ChangesetIdentifier> repositoryChangesetIdentifiers)
        {
            var repositoryManager = _session.Resolve<IRepositoryManager>(true);
            var buildRepositories = new List<BuildRepository>();

            foreach (var r in repositories)
            {
                var br = new BuildRepository(build, r);
                var repoId = r.Id;
                var repoName = r.Name;

                if (r.Enabled)
                {
                    var setBuildParameters = false;
                    // A null dictionary, a missing key, a blank value or an identifier type not
                    // handled in the switch all leave setBuildParameters false, so the defaults
                    // below apply.
                    if (repositoryChangesetIdentifiers != null && repositoryChangesetIdentifiers.ContainsKey(repoId))
                    {
                        var changesetIdentifier = repositoryChangesetIdentifiers[repoId];
                        var identifierValue = changesetIdentifier.Value;

                        if (!string.IsNullOrWhiteSpace(identifierValue))
                        {
                            switch (changesetIdentifier.Type)
                            {
                                // Supplying a revision or a tag also sets setBuildParameters,
                                // which skips the default-branch lookup, so Branch stays unset for
                                // that repository.
                                case ChangesetIdentifierType.Revision:
                                    br.Revision = identifierValue;
                                    _log.Debug("Repository Manager",
                                        "Setting build revision for repository '{0}' to user supplied revision '{1}' for build {2}", r.Name, br.Revision, build.Id);
                                    setBuildParameters = true;
                                    break;
                                case ChangesetIdentifierType.Branch:
                                    // The branch is looked up by the supplied value and its stored
                                    // path and display name are used, falling back to the supplied
                                    // value when the branch is not found.
                                    var branch = repositoryManager.GetRepositoryBranch(repoId, identifierValue);
                                    br.BranchDisplayName = branch?.DisplayName ?? identifierValue;
                                    br.Branch = branch?.Path ?? identifierValue;
                                    _log.Debug("Repository Manager",
                                        "Setting build branch for repository '{0}' to user supplied branch '{1}' for build {2}", r.Name, br.BranchDisplayName, build.Id);
                                    setBuildParameters = true;
                                    break;
                                case ChangesetIdentifierType.Tag:
                                    br.TagName = identifierValue;
                                    _log.Debug("Repository Manager",
                                        "Setting build tag name for repository '{0}' to user supplied tag '{1}' for build {2}", r.Name, br.TagName, build.Id);
                                    setBuildParameters = true;
                                    break;
                            }
                        }
                    }

                    if (!setBuildParameters)
                    {
                        //work out if anything in the config has set a default branch for this repository
                        var (branchPath, branchDisplayName, isExpression) = GetDefaultConfigurationRepositoryBranchPath(build, repoId, repoName);

                        var locationForBranch = isExpression ? "configuration default expression" : "configuration default";

                        if (string.IsNullOrWhiteSpace(branchPath))
                        {
                            branchPath = r.DefaultBranchPath;
                            locationForBranch = "repository default";
                        }

                        if (!string.IsNullOrWhiteSpace(branchPath))
                        {
                            br.Branch = branchPath;

                            // The display name is resolved in order: the name from the
                            // configuration default, then the stored branch found by path, then
                            // the path itself. As a result BranchDisplayName is never blank
                            // whenever Branch is set here.
                            if (string.IsNullOrWhiteSpace(branchDisplayName))
                            {
                                var repoBranch = repositoryManager.GetRepositoryBranch(repoId, branchPath);
                                branchDisplayName = repoBranch?.DisplayName;
                            }

                            if (string.IsNullOrWhiteSpace(branchDisplayName))
                            {
                                branchDisplayName = branchPath;
                            }

                            br.BranchDisplayName = branchDisplayName;

                            _log.Debug("Repository Manager",
                                "Setting build branch for repository '{0}' to {1} branch '{2}' for build {3}", r.Name, locationForBranch, br.BranchDisplayName, build.Id);
                        }
                        else
                        {
                            // Disabled repositories never reach this branch; they are added below
                            // with Branch, BranchDisplayName and TagName all unset.
                            _log.Debug("Repository Manager",
                                "Configuration repository branch is empty for repository '{0}' for build {1}", r.Name, build.Id);
                            //if the branch is null then the default provider will be chosen so do not need to check
                        }
                    }
                }

                _log.Debug("Repository Manager",
                           "Adding repository '{0}' to build '{1}'. Branch is '{2} ({3})'. Tag name is '{4}'",
                            repoName,
                            build.Id,
                            br.Branch,
                            br.BranchDisplayName,
                            br.TagName);

                // Every repository is added, whether or not a branch, revision or tag was chosen
                // for it.
                buildRepositories.Add(br);
            }

            return buildRepositories;
        }

        /// <summary>
        /// Runs on the task thread. Exceptions are logged and swallowed, and the finally block
        /// always removes and disposes the source registered for this build id.
        /// </summary>
        private void InitialiseUsersBuildRepositories(BuildChangesetAssociationOptions associationOptions, int buildId, bool forceRepositoryCheck, bool skipQueueConditions)
        {
            var tokenSource = new CancellationTokenSource();

            try
            {
                lock (_initLock)
                {
                    // An assignment rather than Add, so a second initialisation for the same id
                    // replaces the earlier entry instead of throwing.
                    _initBuilds[buildId] = tokenSource; // Set AND replace
                }

                // Done on separate thread. Must create new session
                using (var session = _sessionFactory.CreateSessionAsSystem())
                {
                    // The session is disposed when initialisation returns or throws, after which
                    // the catch logs any error.
                    GetChangesetsAndInitialiseBuild(session, associationOptions, buildId, forceRepositoryCheck, skipQueueConditions, tokenSource);
                }
            }
            catch (Exception ex)
            {
                _log.Error("Build Manager", "Error initialising build. Message: {0}", ex.ToDetailedString());
            }
            finally
            {
                lock (_initLock)
                {
                    // The finally block looks the source up again by id, so it disposes whatever
                    // is registered for the build at that moment. The out parameter overwrites the
                    // local variable.
                    if (_initBuilds.TryGetValue(buildId, out tokenSource))
                    {
                        _initBuilds.Remove(buildId);
                        tokenSource.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Static and resolves every service from the session it is given, so all work, including
        /// the build loaded by id, runs against the task's new session rather than this manager's
        /// fields.
        /// </summary>
        private static void GetChangesetsAndInitialiseBuild(ISession session, BuildChangesetAssociationOptions associationOptions, int buildId, bool forceRepositoryCheck, bool skipQueueConditions, CancellationTokenSource tokenSource)
        {
            var buildManager = session.Resolve<IBuildManager>(false);
            var buildController = session.Resolve<IBuildController>(false);
            var repositoryMonitor = session.Resolve<IRepositoryMonitor>(false);
            var log = session.Resolve<ILogger>(false);
            var build = buildManager.GetBuildById(buildId);

            try
            {
                var currentRepositories = build.EnabledBuildRepositories.Select(br => br.Repository);
                var repoCount = currentRepositories.Count();
                var allReposCheckSuccessfully = true;

                // Without forceRepositoryCheck, or with no enabled repositories, there is no
                // waiting and the flag stays true, so changesets are associated straight away.
                if (forceRepositoryCheck && repoCount > 0)
                {
                    allReposCheckSuccessfully = false;
                    var repoIds = currentRepositories.Select(r => r.Id).ToArray();
                    log.Debug("Build Manager", "Waiting for {0} enabled repositories to be checked for build {1}", repoCount, buildId);

                    buildManager.UpdateStatus(build, build.State, "Waiting for {0} repositories to be checked", repoCount);

                    // Passed to the monitor as a callback; it stops the build with an error status
                    // naming the repository that stayed in an errored state.
                    Action<string> repoErrorStuck = repoName =>
                    {
                        log.Debug("Build Manager", "Repository {0} has been in an errored state for longer than 5 minutes. Cannot start build {1}", repoName, buildId);
                        buildController.StopBuild(buildId, StoppedBy.Error, true, "Repository {0} has been in an errored state for longer than 5 minutes. Cannot start build.", repoName);
                    };

                    // lastmsg is captured by the callback so that repeated progress text adds no
                    // duplicate status rows. For example, if the monitor reports "Checking A"
                    // three times and then "Checking B", only two status updates are written.
                    var lastmsg = string.Empty;

                    Action<string> setBuildStatus = message =>
                    {
                        if (message != lastmsg)
                        {
                            buildManager.UpdateStatus(build, build.State, message);
                            lastmsg = message;
                        }
                    };

                    // Handing over tokenSource lets StopBuildInitialization end the wait early.
                    // The returned value replaces the false that was set above.
                    allReposCheckSuccessfully = repositoryMonitor.WaitForRepositoriesToBeChecked(repoIds, repoErrorStuck, setBuildStatus, tokenSource, build.Created);

                    // After cancellation the method returns without associating changesets or
                    // initialising the build, and the catch-block cleanup is not run.
                    if (tokenSource.IsCancellationRequested)
                    {
                        log.Debug("Build Manager", "Build stopped while waiting for repositories to be checked for build {0} ", buildId);
                        return; // Stop since build was stopped
                    }
                }

                // If the wait returns false without a cancellation, neither association nor
                // initialisation happens here, and the build is left in whatever state the
                // callbacks put it.
                if (allReposCheckSuccessfully)
                {
                    var typeOfCheck = string.Format("Repositories have {0}been checked. Associating changesets with the build {1}", forceRepositoryCheck ? string.Empty : "NOT ", buildId);
                    log.Debug("Build Manager", typeOfCheck);

                    buildManager.UpdateStatus(build, build.State, "Associating changesets with the build.");
                    buildManager.AssociateChangeSets(build, associationOptions);

                    log.Debug("Build Manager", "Initialising build {0} on server", buildId);
                    buildManager.UpdateStatus(build, build.State, "Initialising build on server.");
                }

                // Initialise receives skipQueueConditions unchanged from CreateNewUsersBuild.
                if (allReposCheckSuccessfully || repoCount == 0)
                    buildController.Initialise(buildId, skipQueueConditions);
            }
            catch (Exception ex)
            {
                // On any failure the build number is decremented and locks are released first.
                // Errors during this cleanup are only logged, so the build is still stopped with
                // an error message and the original exception is still rethrown for
                // InitialiseUsersBuildRepositories to log.
                try
                {
                    buildManager.DecrementBuildNumber(build);
                    buildManager.ReleaseSharedResourceAndVariableLocks(buildId);
                }
                catch (Exception e)
                {
                    log.Error("Build Manager", "An error occurred while decrementing build number and releasing shared resource lock after error initialising build: {0}", e.ToDetailedString());
                }

                buildController.StopBuild(buildId, StoppedBy.Error, true, "An error occurred while associating changesets for build {0}: {1}. See event log for details.", build.BuildNumber,
                    ex.Message);

                throw;
            }
        }

        /// <summary>
        /// Only has an effect between the registration and the finally block of
        /// InitialiseUsersBuildRepositories. It cancels but neither removes nor disposes the
        /// source, and the shared lock keeps it from touching a source being disposed.
        /// </summary>
        public void StopBuildInitialization(int buildId)
        {
            lock (_initLock)
            {
                if (_initBuilds.TryGetValue(buildId, out var initBuild))
                {
                    initBuild.Cancel();
                }
            }
        }

        /// <summary>
        /// task.Exception is an AggregateException; when it is absent on a faulted task, a fixed
        /// text is logged instead.
        /// </summary>
        private void OnInitialiseBuildTaskComplete(Task task)
        {
            if (task.IsFaulted || task.Exception != null)
                _log.Error("Build Manager", "Error initialising build. Message: {0}",
                                 task.Exception?.ToDetailedString() ?? "Task is faulted.");
        }

        /// <summary>
        /// The same reference build, which may be null when no successful matching build is found,
        /// is passed for each repository. The changeset update manager decides what "since" means
        /// in that case.
        /// </summary>
        private void AssociateAllSinceLastSuccessfulBuild(Build build, IList<BuildRepository> buildRepositories)
        {
            _log.Debug("Build Manager", "Getting last successful build for associating changesets since last successful build");
            var lastSuccessfulBuild = GetLatestSuccessfulMatchingBuild(build.Configuration.Id, buildRepositories);
            if (lastSuccessfulBuild == null)
            {
                _log.Debug("Build Manager", "Last successful build was not found");
            }
            else
            {
                _log.Debug("Build Manager", $"Last successful build has build number {lastSuccessfulBuild.BuildNumber}, version '{lastSuccessfulBuild.Version}' and id {lastSuccessfulBuild.Id}");
            }

            foreach (var buildRepository in buildRepositories)
            {
                _changesetUpdateManager.AssociateAllRepositoryChangesetsSinceBuild(build, buildRepository, lastSuccessfulBuild);
            }
        }

        /// <summary>
        /// Each listed repository gets its latest changeset associated, one call per repository.
        /// </summary>
        private void AssociateLatest(Build build, IList<BuildRepository> reposWithoutChangesets)
        {
            foreach (var buildRepository in reposWithoutChangesets)
            {
                _changesetUpdateManager.AssociateLatestRepositoryChangeset(build, buildRepository);
            }
        }

        /// <summary>
        /// Returns the enabled build repositories whose repository appears in none of the build's
        /// changeset associations, skipping entries with a null Repository. For example, with
        /// enabled repositories A, B and C and changesets only from A, it returns B and C. The
        /// Latest case of AssociateChangeSets repeats this same filter inline.
        /// </summary>
        public List<BuildRepository> GetBuildRepositoryWithMissingChangesets(Build build)
        {
            var enabledBuildRepositories = build.EnabledBuildRepositories.ToList();
            var repoIdsWithChangesets = build.Changesets.Select(c => c.Changeset.Repository.Id).ToArray();

            var repositoriesLackingChangesets = new List<BuildRepository>();
            foreach (var buildRepository in enabledBuildRepositories)
            {
                if ((buildRepository.Repository != null) && !repoIdsWithChangesets.Contains(buildRepository.Repository.Id))
                {
                    repositoriesLackingChangesets.Add(buildRepository);
                }
            }
            return repositoriesLackingChangesets;
        }

        /// <summary>
        /// Association modes other than the two handled here skip association but still recompute
        /// Branches, save and test for new changes. Any error rolls back, marks the build
        /// BuildError and rethrows as a ContinuaException that carries only the message text.
        /// </summary>
        public void AssociateChangeSets(Build build, BuildChangesetAssociationOptions associationOptions)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                _log.Debug("Build Manager", $"AssociateChangeSets > Associating latest changesets with build {build.Id}");

                var enabledBuildRepositories = build.EnabledBuildRepositories.ToList();
                _log.Debug("Build Manager", $"AssociateChangeSets > Associating latest changesets from {enabledBuildRepositories.Count} enabled repositories with build {build.Id}. Time taken to get enabled repositories is {sw.ElapsedMilliseconds}ms");

                sw.Restart();
                switch (associationOptions)
                {
                    case BuildChangesetAssociationOptions.AllSinceLastSuccessfulBuild:
                        AssociateAllSinceLastSuccessfulBuild(build, enabledBuildRepositories);
                        break;
                    case BuildChangesetAssociationOptions.Latest:
                        // Latest fills only repositories that have no changeset yet and keeps
                        // existing associations, while AllSinceLastSuccessfulBuild processes every
                        // enabled repository.
                        var repoIdsWithChangesets = build.Changesets.Select(c => c.Changeset.Repository.Id).ToArray();

                        var repositoriesLackingChangesets = new List<BuildRepository>();
                        foreach (var buildRepository in enabledBuildRepositories)
                        {
                            if ((buildRepository.Repository != null) && !repoIdsWithChangesets.Contains(buildRepository.Repository.Id))
                            {
                                repositoriesLackingChangesets.Add(buildRepository);
                            }
                        }

                        _log.Debug("Build Manager", $"AssociateChangeSets > Associating latest changesets from {repositoriesLackingChangesets.Count} enabled repositories without changesets with build {build.Id}. Time taken to get repositories without changeset is {sw.ElapsedMilliseconds}ms");
                        sw.Restart();

                        AssociateLatest(build, repositoriesLackingChangesets);
                        _log.Debug("Build Manager", $"AssociateChangeSets > Time taken to associate changesets with {repositoriesLackingChangesets.Count} repositories without changesets with build {build.Id} is {sw.ElapsedMilliseconds}ms");
                        break;
                }

                sw.Restart();
                // Branches is recomputed after association so that it includes the new changesets.
                // It becomes null if building the JSON fails.
                build.Branches = GetBranchesForBuild(build);
                _log.Debug("Build Manager", $"AssociateChangeSets > Time taken to get branches for build {build.Id} is {sw.ElapsedMilliseconds}ms");

                sw.Restart();
                // HasNewChanges is set after this save, so it reaches the database only with a
                // later save.
                _session.Database.SaveChanges();
                _log.Debug("Build Manager", $"AssociateChangeSets > Time taken to save changes for build {build.Id} is {sw.ElapsedMilliseconds}ms");

                sw.Restart();
                // test for new changes after changesets are associated
                SetBuildHasNewChanges(build);
                _log.Debug("Build Manager", $"AssociateChangeSets > Time taken to set has change flag for build {build.Id} is {sw.ElapsedMilliseconds}ms");
            }
            catch (Exception ex)
            {
                // The rollback and reload discard partial association changes held in memory. The
                // reloaded build then has its quiet period cleared and its error status written
                // through UpdateStatus.
                _session.Database.RollbackTransaction(true);
                build = _session.Database.Load<Build>(build.Id);
                var msg = $"An error occurred while associating changesets with build {build.Id}: {ex.Message}";
                build.QuietPeriodExpiry = null;

                UpdateStatus(build, BuildState.BuildError, msg);
                throw new ContinuaException(msg);
            }
        }

        /// <summary>
        /// Sets HasNewChanges to true as soon as one associated changeset is linked to no other
        /// build of the same configuration, and never sets it to false. For example, if build 12
        /// has changesets X and Y, and X is also on build 11 of that configuration, then Y makes it
        /// true. The method runs one query per changeset until the first match.
        /// </summary>
        private void SetBuildHasNewChanges(Build build)
        {
            var currentBuildConfigurationId = build.Configuration.Id;
            foreach (var assoc in build.Changesets)
            {
                var changesetId = assoc.Changeset.Id;
                if (!_session.Database.Query<BuildChangesetAssociation>().Any(x => x.Build != null && x.Changeset != null && x.Build.Configuration.Id == currentBuildConfigurationId && x.Changeset.Id == changesetId && x.Build.Id != build.Id))
                {
                    build.HasNewChanges = true;
                    break;
                }
            }
        }

        /// <summary>
        /// The key is the lowercased "repository_branch" text, with an empty branch name when the
        /// changeset has no branch. So "App"/"Main" and "app"/"main" merge into one entry, which
        /// keeps the Triggering flag of the first association and the latest Created time seen. Any
        /// exception gives null instead of JSON.
        /// </summary>
        private static string GetBranchesForBuild(Build build)
        {
            try
            {
                //build unique list of repo name + branch name
                // keep the greatest date (latest changed date overrides previous dates)
                var allUniqueBranches = new Dictionary<string, BranchesForBuild>();
                foreach (var assoc in build.Changesets)
                {
                    var branchName = assoc.Changeset.Branch == null ? string.Empty : assoc.Changeset.Branch.DisplayName;
                    var uniqueKey = assoc.Changeset.Repository.Name + "_" + branchName;
                    uniqueKey = uniqueKey.ToLower();

                    if (allUniqueBranches.ContainsKey(uniqueKey))
                    {
                        if (allUniqueBranches[uniqueKey].LastChanged < assoc.Changeset.Created)
                            allUniqueBranches[uniqueKey].LastChanged = assoc.Changeset.Created;
                    }
                    else
                    {
                        allUniqueBranches.Add(uniqueKey, new BranchesForBuild(assoc.Changeset.Repository.Name, branchName, assoc.Triggering, assoc.Changeset.Created));
                    }
                }

                return allUniqueBranches.Values.ToList().ToJson();
            }
            catch (Exception)
            {
                return null;
            }
        }

        #endregion

        #region Build Completed Triggers

        /// <summary>
        /// Returns true when at least one trigger started a build. Only triggers whose plugin
        /// watches this build's configuration apply, taken in descending plugin priority. An
        /// exception is logged and ends the loop, but builds already started still count toward the
        /// result.
        /// </summary>
        private bool RunBuildCompletedTriggers(Build build, BuildState previousState)
        {
            if (build == null)
                return false;

            // A finished build always passes this check. An unfinished one passes only if its
            // previous state was BuildCompleted or BuildStoppedByUser.
            if (!build.State.IsFinished() && previousState != BuildState.BuildCompleted && previousState != BuildState.BuildStoppedByUser)
                return false; // don't run triggers

            var config = build.Configuration;
            if (config == null)
                return false;

            var startedBuild = false;
            try
            {
                //get all the build completed triggers that are enabled
                var triggers = _configurationManager.GetTriggers()
                    .Where(t => t.Enabled && t.PlugIn is BuildCompletedTriggerPlugIn)
                    .OrderByDescending(t => ((BuildCompletedTriggerPlugIn)t.PlugIn).Priority)
                    .ToList();

                if (triggers.Count < 1)
                    return false;

                foreach (var trigger in triggers)
                {
                    var plugin = trigger.PlugIn as BuildCompletedTriggerPlugIn;

                    // plugin.ConfigurationId is the watched configuration, while
                    // trigger.Configuration, used for builtConfigName, is the configuration that
                    // the new build is started for.
                    if (plugin.ConfigurationId != config.Id)
                        continue; //ignore this trigger, as it doesn't apply to this build

                    var configName = trigger.Configuration?.Name ?? "Unknown";
                    var builtConfigName = $"{trigger.Configuration?.Project?.Name ?? "Unknown"}:{configName}";

                    var errorMessage = string.Empty;

                    string message;
                    // The helper's errorMessage fills the refusal reason when it fails, and also
                    // the wording of "current … build status" in the message below when it
                    // succeeds.
                    if (!BuildCompletedTriggerHelper.BuildCompletedTriggerCanRun(trigger.Name, plugin, build, previousState, out errorMessage))
                    {
                        if (!string.IsNullOrEmpty(errorMessage))
                        {
                            message = $"Build completed trigger '{trigger}' on configuration '{builtConfigName}' is not triggering a new build as the build {errorMessage}. The current build status is '{build.State}'";
                            AddNewStatusMessage(build, message);
                        }

                        continue; // doesn't apply
                    }

                    message = $"Checking conditions for build completed trigger '{trigger}' on configuration '{builtConfigName}' which is set to trigger on the current {errorMessage} build status which is '{build.State}'";
                    AddNewStatusMessage(build, message);

                    var errors = string.Empty;
                    // When the conditions fail, the errors text is appended to the status message
                    // on a new line and the next trigger is tried.
                    if (!_triggerManager.CheckTriggerConditions(trigger, build, out errors))
                    {
                        message = $"Build completed trigger '{trigger}' on configuration '{builtConfigName}' is not triggering a new build as the trigger conditions were not met.\n{errors}";
                        AddNewStatusMessage(build, message);
                        continue; // conditions weren't met, so skip this one
                    }

                    message = $"Build completed trigger '{trigger}' is starting a new build for configuration '{builtConfigName}'.";
                    AddNewStatusMessage(build, message);

                    //get the branches for git/hg
                    var reposToMatchBranches = BuildCompletedTriggerHelper.AutoMatchBranches(_log, plugin, build, out var reposWithExpressions);
                    
                    var context = new TriggerMessageContext(trigger, _session, _sessionFactory, _taskFactory, _log, _serverInfo.HostUrl, _serverInfo.HostName, build.Id,
                        reposToMatchBranches, reposWithExpressions);
                    
                    // -1 is passed to StartBuild when no locks are transferred.
                    int initializeBuildId = -1;
                    
                    // Transfer shared locks from triggering build to new build. Get id and shelve here so that next build keeps those locks
                    if (plugin.TransferSharedResourceLocksFromTriggeringBuild)
                    {
                        // The Build table holds at least the finishing build, so Max always has a
                        // value to pass to ShelveBuildLocks, which returns the id to start with
                        // and how many locks it shelved.
                        var buildId = GetMaxBuildId();
                        int lockCount;
                        (initializeBuildId, lockCount) = _sharedResourceLockController.ShelveBuildLocks(build.Id, buildId, plugin.ConvertWriteLocksToReadLocks);

                        message = $"Build completed trigger '{trigger}' on configuration '{builtConfigName}' has shelved {lockCount} build locks for transferring to the new build.";
                        AddNewStatusMessage(build, message);
                    }

                    context.StartBuild(initializeBuildId);
                    startedBuild = true;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Build Completed Trigger", $"An error occurred while running build completed triggers for build '{build.BuildNumber}' of configuration '{config.Project?.Name} : {config.Name}'  with state '{build.State}'. Details: {ex.ToDetailedString()}");
            }
            return startedBuild;
        }

        private int GetMaxBuildId()
        {
            // Max over every stored build's id, with no filter by configuration.
            return _session.Database.Query<Build>().Max(b => b.Id);
        }
        
        /// <summary>
        /// Each message is both logged and stored as a BuildStatus row that carries the build's
        /// current state, and it is saved at once, so each call is its own save.
        /// </summary>
        private void AddNewStatusMessage(Build build, string message)
        {
            _log.Debug("Build Completed Trigger", message);
            var state = build.State;
            var status = new BuildStatus(build.Id, state, message);
            _session.Database.Insert(status);
            _session.Database.SaveChanges();
        }

        #endregion
           
        /// <summary>
        /// A build counts as user-started when StartedByTrigger is null, and as trigger-started
        /// otherwise. The locks come from enabled SharedResourceLock conditions whose AppliedTo is
        /// Any or matches that origin, flattened into one list. For example, a trigger-started
        /// build takes locks from conditions set to Any or Triggers but not from those set to User.
        /// With no conditions at all, an empty list is returned.
        /// </summary>
        private static List<ConfigurationSharedResourceLock> GetConfigurationSharedResourceLockList(Configuration configuration, Build build)
        {
            if (configuration.Conditions.Count == 0)
                return new List<ConfigurationSharedResourceLock>();

            var build_applyTo = build.StartedByTrigger == null ? ConfigurationConditionAppliedTo.User : ConfigurationConditionAppliedTo.Triggers;

            return configuration.Conditions
                                .Where(c => c.Enabled 
                                            && c.Type == ConfigurationQueueConditionType.SharedResourceLock 
                                            && (c.AppliedTo == ConfigurationConditionAppliedTo.Any || c.AppliedTo == build_applyTo))
                                .SelectMany(c => c.SharedResourceLocks)
                                .ToList();
        }

    }
}
