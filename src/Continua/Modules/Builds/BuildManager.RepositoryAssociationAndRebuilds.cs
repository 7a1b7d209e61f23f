/*
 * Attaches the configuration's repositories to a build, picks the branch each branch-aware
 * repository should build, and requeues a user's build from an earlier one.
 * AssociateBuildRepositories tries a chain of branch sources in turn, with
 * GetDefaultConfigurationRepositoryBranchPath supplying the configuration default. It then checks
 * the chosen branch through the repository manager and marks the build failed through UpdateStatus
 * if that check fails. CreateNewUsersBuildFromExistingBuild copies variables, comments and
 * repositories from the old build into a build of the latest configuration, gathers every problem
 * into one ValidationException, and stores the build before starting initialisation on a
 * background task. Both paths compute RepoBranchHashCode from repository id and branch pairs and
 * persist through _session.Database.SaveChanges. The smaller helpers find and recover the
 * triggering repository, log faulted initialisation tasks, check licensing and publish a state
 * change for a new build.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Continua.Comments;
using Continua.Modules.Builds.API.Repositories;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Descriptors;
using Continua.Modules.Builds.Enums;
using Continua.Modules.Builds.Info;
using Continua.Modules.Builds.Repositories;
using Continua.Modules.Builds.Repositories.Branches;
using Continua.Modules.Builds.Repositories.Changesets;
using Continua.Modules.Builds.Triggers.PlugIns;
using Continua.Shared;
using Continua.Shared.Expressions;
using Continua.Shared.Extensions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;
using Continua.Shared.Descriptors;
using Dapper;
using Continua.Variables.Common;
using Continua.Membership;
using Continua.Stepping.Common;
using Newtonsoft.Json;
using Continua.Core.Entities;
using Continua.Shared.Exceptions;
using Continua.Shared.Utils;
using Continua.Shared.Variables;
using Continua.Modules.Builds.PropertyCollectors;

namespace Continua.Modules.Builds
{
    internal partial class BuildManager : IBuildManager
    {
        /// <summary>
        /// Adds one BuildRepository per enabled, unarchived repository and resolves a branch for
        /// each branch-aware one. Returns true after saving. Returns false, after marking the build
        /// failed, as soon as any repository has no usable branch; repositories after that one are
        /// not processed. The two auto-matched dictionaries are read only when the trigger
        /// overrides branch mappings.
        /// </summary>
        private bool AssociateBuildRepositories(Repositories.IRepositoryManager repoManager, Configuration configuration, Build build, Triggers.Trigger trigger, RepositoryBranch triggeringBranch,
            Dictionary<Guid, string> autoMatchedRepoBranches, Dictionary<Guid, string> autoMatchedRepoRevisions)
        {
            // The query is deferred, so it is evaluated once for the logged count and again by the
            // loop below.
            var activeRepositories = configuration.Repositories.Where(x => !x.Archived && x.Enabled);
            var buildId = build.Id;
            var configurationName = configuration.Name;
            _log.Debug("Build Manager", "Associating {0} repositories with build {1} ", activeRepositories.Count(), buildId);

            // These maps stay empty unless the trigger overrides branch mappings, so the override
            // step below can only match when that flag is set. Auto-matched entries are written
            // after the trigger's own, so they win for the same repository id. For example, if the
            // trigger maps repository A to "dev" and auto-matching gives A "feature/x", A gets
            // "feature/x".
            var triggerRepoBranches = new Dictionary<Guid, string>();
            var triggerRepoRevisions = new Dictionary<Guid, string>();
            if (trigger.OverrideRepositoryBranchMappings)
            {
                if (trigger.RepoBranches != null)
                {
                    foreach (var matchedBranchKeyValue in trigger.RepoBranches)
                    {
                        triggerRepoBranches[matchedBranchKeyValue.Key] = matchedBranchKeyValue.Value;
                    }
                }

                if (autoMatchedRepoBranches != null)
                {
                    foreach (var matchedBranchKeyValue in autoMatchedRepoBranches)
                    {
                        triggerRepoBranches[matchedBranchKeyValue.Key] = matchedBranchKeyValue.Value;
                    }
                }

                // Pinned revisions come only from the auto-matched revisions, never from the
                // trigger's own mappings.
                if (autoMatchedRepoRevisions != null)
                {
                    foreach (var matchedRevisionKeyValue in autoMatchedRepoRevisions)
                    {
                        triggerRepoRevisions[matchedRevisionKeyValue.Key] = matchedRevisionKeyValue.Value;
                    }
                }
            }

            // Auto-matching is switched on or off only by the default-branch settings of the
            // triggering repository, and that one setting then applies to every other repository
            // in the loop.
            var defaultBranches = configuration.DefaultRepositoryBranches;
            var canAutoMatch = false;
            if (triggeringBranch != null && triggeringBranch.Repository != null && defaultBranches != null)
            {
                var defaultBranch = defaultBranches.FirstOrDefault(x => x.RepositoryId == triggeringBranch.Repository.Id);
                if (defaultBranch != null)
                {
                    _log.Debug("Build Manager", "Branch mapping details found on triggering repository for build {0}", buildId);
                    canAutoMatch = defaultBranch.AutoMatchBranchesToTriggeringBranch;
                }
            }

            _log.Debug("Build Manager", "Auto branch mapping is {0} on triggering repository for build {1}", canAutoMatch, buildId);
            foreach (var configurationRepository in activeRepositories)
            {
                var configurationRepositoryId = configurationRepository.Id;
                var configurationRepositoryName = configurationRepository.Name;
                _log.Debug("Build Manager", "Associating repository '{0}' with build {1}", configurationRepositoryName, buildId);
                // Each active repository gets a BuildRepository, which is added to the build below
                // even when no branch is resolved because the repository is not branch-aware.
                var br = new BuildRepository(build, configurationRepository);

                var branchPathLocator = string.Empty;
                var branchIsTriggerOverride = false;

                // Used only to describe where the path came from in log and failure messages.
                string branchPathLocatorSource = null;
                // The triggering repository takes the triggering branch path first. It is kept
                // only if the repository is branch-aware, because the branch is stored only inside
                // the else block below.
                if (triggeringBranch != null && triggeringBranch.Repository != null && triggeringBranch.Repository.Id == configurationRepositoryId)
                {
                    _log.Debug("Build Manager", "Repository '{0}' is the triggering repository for build {1}", configurationRepositoryName, buildId);
                    branchPathLocator = triggeringBranch.Path;
                    branchPathLocatorSource = "triggering";
                }

                // A repository that is not branch-aware, or that ignores branches, skips all
                // branch resolution and keeps whatever branch and revision the new BuildRepository
                // starts with.
                var versionControl = configurationRepository.PlugIn as BranchAwareVersionControlPlugIn;
                if (versionControl == null || versionControl.IgnoreBranches)
                {
                    _log.Debug("Build Manager", "Repository '{0}' for build {1} is not branch-aware or has been set to ignore branches", configurationRepositoryName, buildId);
                }
                else
                {
                    // Each step below runs only when the earlier steps left the locator blank or
                    // whitespace. Together they form a fallback chain: triggering branch, trigger
                    // mapping, configuration mapping, auto-match, configuration default,
                    // repository default.
                    if (string.IsNullOrWhiteSpace(branchPathLocator))
                    {
                        _log.Debug("Build Manager", "Repository '{0}' is not the triggering repository for build {1}. Checking for trigger branch override...", configurationRepositoryName, buildId);
                        // A path from the trigger mapping is flagged as an override, which later
                        // allows a lookup by display name if no branch has that path.
                        if (triggerRepoBranches != null && triggerRepoBranches.ContainsKey(configurationRepositoryId))
                        {
                            branchPathLocator = triggerRepoBranches[configurationRepositoryId];
                            branchIsTriggerOverride = true;
                            branchPathLocatorSource = "trigger branch mapping";
                        }
                    }

                    if (string.IsNullOrWhiteSpace(branchPathLocator))
                    {
                        _log.Debug("Build Manager", "No trigger branch mapping override found for repository '{0}' for build {1}. Checking for branch mapping... ", configurationRepositoryName, buildId);
                        // Finds the first configuration mapping whose triggering branch id matches
                        // the triggering branch and whose other side belongs to this repository.
                        // Without a triggering branch this step is skipped.
                        RepositoryBranchLinkage matchingBranchMapping = null;
                        if (triggeringBranch != null)
                        {
                            matchingBranchMapping = configuration.RepositoryBranchMappings.FirstOrDefault(m => m.TriggeringRepositoryBranch != null && m.OtherRepositoryBranch != null
                                && m.OtherRepositoryBranch.Repository != null && m.TriggeringRepositoryBranch.Id == triggeringBranch.Id
                                && m.OtherRepositoryBranch.Repository.Id == configurationRepositoryId);
                        }

                        if (matchingBranchMapping != null)
                        {
                            branchPathLocator = matchingBranchMapping.OtherRepositoryBranch.Path;
                            branchPathLocatorSource = "configuration branch mapping";
                        }
                    }

                    if (string.IsNullOrWhiteSpace(branchPathLocator))
                    {
                        _log.Debug("Build Manager", "No branch mapping on configuration for repository '{0}' and build {1}. Checking for auto-mapping...", configurationRepositoryName, buildId);
                        // Auto-matching needs the triggering repository's own setting plus a
                        // branch-aware triggering plugin that does not ignore branches.
                        if (canAutoMatch && triggeringBranch != null && triggeringBranch.Repository != null)
                        {
                            _log.Debug("Build Manager", "Auto branch mapping is enabled on triggering repository for build {0}", buildId);
                            var triggeringVersionControl = triggeringBranch.Repository.PlugIn as BranchAwareVersionControlPlugIn;
                            var triggeringBranchPath = triggeringBranch.Path;
                            if (triggeringVersionControl != null && !triggeringVersionControl.IgnoreBranches)
                            {
                                _log.Debug("Build Manager", "Triggering repository branch monitoring type is '{0}' for build {1}", triggeringVersionControl.BranchMonitorType, buildId);
                                // When the triggering repository monitors branches by pattern, the
                                // repository manager looks in this repository for a branch
                                // matching the same pattern as the triggering path. A blank result
                                // falls through to the defaults.
                                if (triggeringVersionControl.BranchMonitorType == BranchMonitorType.ByPattern && triggeringVersionControl.BranchPattern != null)
                                {
                                    branchPathLocator = repoManager.GetMatchingBranchForPattern(configurationRepository, versionControl, triggeringBranchPath, 
                                        triggeringVersionControl.FullBranchPattern);
                                }
                                else
                                {
                                    // Otherwise the triggering path is copied as-is and flagged as
                                    // an override, because this repository may know that branch
                                    // only by display name.
                                    branchPathLocator = triggeringBranchPath;
                                    branchIsTriggerOverride = true;
                                }

                                if (!string.IsNullOrWhiteSpace(branchPathLocator))
                                {
                                    branchPathLocatorSource = "automatically matched";
                                }
                            }
                        }

                        if (string.IsNullOrWhiteSpace(branchPathLocator))
                        {
                            _log.Debug("Build Manager", "No automatic branch mapping on configuration for repository '{0}' and build {1}. Getting configuration default branch... ", configurationRepositoryName, buildId);
                            // Only the path (Item1) and the expression flag (Item3) are used here.
                            // The display name (Item2) is ignored because it is re-read from the
                            // branch lookup below.
                            var defaultBranchPathInfo = GetDefaultConfigurationRepositoryBranchPath(build, configurationRepositoryId, configurationRepositoryName);
                            branchPathLocator = defaultBranchPathInfo.Item1;
                            branchPathLocatorSource = defaultBranchPathInfo.Item3 ? "configuration default expression" : "configuration default";
                        }
                    }

                    // Last resort: the repository's own default branch path.
                    if (string.IsNullOrWhiteSpace(branchPathLocator))
                    {
                        _log.Debug("Build Manager", "No automatic branch mapping or configuration default branch for repository '{0}' and build {1}. Getting repository default branch...", configurationRepositoryName, buildId);
                        // Use repository default branch
                        branchPathLocator = br.Repository.DefaultBranchPath;
                        branchPathLocatorSource = "repository default";
                    }

                    // No source produced a path, so the build fails here before any branch lookup.
                    if (string.IsNullOrWhiteSpace(branchPathLocator))
                    {
                        var message = "Trigger '" + trigger.Name + "' on configuration '" + configurationName + "' failed to start build no default branch has been specified for repository '" + branchPathLocator + "'.";
                        _log.Error("Build Manager", "{0} for build {1}", message, buildId);
                        UpdateStatus(build, BuildState.BuildFailed, message);
                        return false;
                    }

                    _log.Debug("Build Manager", "Checking {0} branch path '{1}' for repository '{2}' and build {3}", branchPathLocatorSource, branchPathLocator, configurationRepositoryName, buildId);
                    string branchDisplayName = null;

                    // Looks up the branch by path. When it is found, both the stored path and the
                    // display name come from that record.
                    var repositoryBranch = repoManager.GetRepositoryBranch(configurationRepositoryId, branchPathLocator);
                    if (repositoryBranch == null)
                    {
                        _log.Debug("Build Manager", "No branch found matching {0} branch path '{1}' for repository '{2}' for build {3}", branchPathLocatorSource, branchPathLocator, configurationRepositoryName, buildId);
                        // Only override-sourced locators, from a trigger mapping or a non-pattern
                        // auto-match, may hold a display name instead of a path, so only they get
                        // the second lookup.
                        if (branchIsTriggerOverride)
                        {
                            var mappedBranch = repoManager.GetBranchPathFromDisplayName(configurationRepositoryId, branchPathLocator);
                            _log.Debug("Build Manager", "Found branch with display name matching {0} branch path '{1}' for repository '{2}' for build {3}. Actual branch path in database is: {4}", branchPathLocatorSource, branchPathLocator, configurationRepositoryName,
                                buildId, mappedBranch);

                            // The locator is kept as the display name, and the path comes from the
                            // display-name lookup. If that lookup finds nothing, neither is set,
                            // so the check below fails the build.
                            if (!string.IsNullOrWhiteSpace(mappedBranch))
                            {
                                branchDisplayName = branchPathLocator;
                                branchPathLocator = mappedBranch;
                            }
                        }
                    }
                    else
                    {
                        _log.Debug("Build Manager", "Found branch matching {0} branch path '{1}' for repository '{2}' for build {3}. Branch display name is: {4}", branchPathLocatorSource, branchPathLocator, configurationRepositoryName,
                            buildId, repositoryBranch.DisplayName);

                        branchDisplayName = repositoryBranch.DisplayName;
                        branchPathLocator = repositoryBranch.Path;
                    }

                    // A display name is set only by a path match or a display-name match, so a
                    // blank one means the branch could not be found in the repository.
                    if (string.IsNullOrWhiteSpace(branchDisplayName))
                    {
                        var message = "Trigger '" + trigger.Name + "' on configuration '" + configurationName + "' failed to start build because the " + branchPathLocatorSource + " branch '" + branchPathLocator + "' for repository '" + configurationRepositoryName + "' was not found.";
                        _log.Error("Build Manager", "{0} for build {1}", message, buildId);
                        UpdateStatus(build, BuildState.BuildFailed, message);
                        return false;
                    }

                    _log.Debug("Build Manager", "Setting {0} branch path '{1}' with display name '{2}' for repository '{3}' and build {4}", 
                        branchPathLocatorSource, branchPathLocator, branchDisplayName, configurationRepositoryName, buildId);

                    br.Branch = branchPathLocator;
                    br.BranchDisplayName = branchDisplayName;

                    // A revision is pinned only when the auto-matched revisions supplied one for
                    // this repository. Otherwise it is left as the BuildRepository has it.
                    if (triggerRepoRevisions != null && triggerRepoRevisions.ContainsKey(configurationRepositoryId))
                    {
                        br.Revision = triggerRepoRevisions[configurationRepositoryId];
                        _log.Debug("Build Manager", $"Build revision for repository '{configurationRepositoryName}' and build {buildId} set to {br.Revision}");
                    }
                    
                }

                build.BuildRepositories.Add(br);
            }

            // An existing workspace is kept. A new one is created only when the build has none.
            if (build.Workspace == null)
            {
                build.Workspace = new Workspace(build);
            }
            // The repository and branch pairs are sorted by repository id, so the hash does not
            // depend on the order the repositories were added. For example, B on "main" and A on
            // "dev" are hashed as A/dev then B/main. Repositories that are not branch-aware add
            // their unset branch.
            build.RepoBranchHashCode = build.BuildRepositories.Select(br => new
            {
                RepoId = br.Repository.Id,
                Branch = br.Branch
            }).OrderBy(x => x.RepoId).GetSequenceHashCode();
            // A single save persists every added BuildRepository, the workspace and the hash
            // together.
            _session.Database.SaveChanges();
            return true;
        }

        /// <summary>
        /// Returns the configuration's default branch for one repository as (path, display name,
        /// came-from-expression). Throws when the build or its configuration is null. An
        /// expression, when present, is tried first. For example, if it evaluates to "release/2"
        /// the result is ("release/2", null, true). If it is blank or fails, a warning is logged
        /// and the fixed default branch is used. With neither, the result is (null, null, false).
        /// </summary>
        private (string, string, bool) GetDefaultConfigurationRepositoryBranchPath(Build build, Guid repositoryId, string repositoryName)
        {
            bool isAutoMatched = false;
            string branchPath = null;
            string branchDisplayName = null;

            if (build == null)
            {
                throw new ArgumentNullException(nameof(build));
            }
            var configuration = build.Configuration;

            if (configuration == null)
            {
                throw new ArgumentException("No configuration associated with build " + build.Version);
            }

            // With no default settings, or none for this repository, the method returns all nulls
            // and false.
            var defaultBranches = configuration.DefaultRepositoryBranches;
            ConfigurationRepositoryDefaultBranch defaultBranch = null;
            if (defaultBranches != null)
            {
                defaultBranch = defaultBranches.FirstOrDefault(x => x.RepositoryId == repositoryId);
            }

            if (defaultBranch != null)
            {
                if (!string.IsNullOrWhiteSpace(defaultBranch.DefaultBranchExpression))
                {
                    var branchExpression = defaultBranch.DefaultBranchExpression;
                    (branchPath, string errorMessage) = ExpandConfigurationBranchExpression(
                        configuration.VariableNamespace, branchExpression);

                    // The flag means only that the expression produced a non-blank path.
                    isAutoMatched = !string.IsNullOrWhiteSpace(branchPath);
                    if (!isAutoMatched)
                    { 
                        // Falls back to a generic reason when the expansion returned an empty path
                        // without an error message.
                        var evaluationErrorMessage = !string.IsNullOrWhiteSpace(errorMessage)
                            ? errorMessage
                            : "Expression evaluates as an empty string";
                        _log.Warning("Build Manager", "Invalid default branch path expression for repository '" + repositoryName + "' on configuration '" +
                            configuration.Name + "' when initialising build " + build.Version + " : " + evaluationErrorMessage);
                    }
                }

                // The fixed default branch is used only when the expression is absent or produced
                // nothing. Its display name is returned only in this case.
                if (string.IsNullOrWhiteSpace(branchPath) && defaultBranch.DefaultBranch != null)
                {
                    branchPath = defaultBranch.DefaultBranch.Path;
                    branchDisplayName = defaultBranch.DefaultBranch.DisplayName;
                }
            }

            return (branchPath, branchDisplayName, isAutoMatched);
        }

        /// <summary>
        /// Picks the repository whose id matches the trigger plugin's repository from the build's
        /// changesets. Returns null, after logging, when no changeset belongs to it or when it is
        /// errored and cannot be reinitialised, so callers must handle null.
        /// </summary>
        private Repository GetTriggeringRepository(IEnumerable<BuildChangesetAssociation> buildChangesets, IRepositoryManager repoManager, RepositoryTriggerPlugIn repoTriggerPlugin)
        {
            Guid triggeringRepoId = repoTriggerPlugin.RepositoryId;
            // FirstOrDefault can return null if no changeset belongs to the trigger's repository,
            // and that case is logged and returns null.
            Repository triggeringRepo = buildChangesets.Select(x => x.Changeset.Repository).FirstOrDefault(x => x.Id == triggeringRepoId);
            if (triggeringRepo == null)
            {
                _log.Error("Repository", "Unable to queue triggered build because no build changeset belongs to the triggering repository.");
                return null;
            }

            // Because of short-circuit evaluation, reinitialisation is attempted only for an
            // errored repository. A successful attempt lets the build continue with that
            // repository.
            if (triggeringRepo.IsErrored && !repoManager.ReinitializeRepository(triggeringRepo))
            {
                string message = string.Format("Unable to queue triggered build because the triggering repository \"{0}\" is in an error state.", triggeringRepo.Name);
                _log.Error("Repository", message);
                return null;
            }

            return triggeringRepo;
        }

        /// <summary>
        /// A continuation that only logs a failed initialisation task. It does not rethrow, so the
        /// failure goes no further than the log.
        /// </summary>
        private void OnInitialiseBuildControllerTaskComplete(Task task)
        {
            if (task.IsFaulted || task.Exception != null)
            {
                _log.Error("Build Manager", "Error initialising build controller. Message: {0}", task.Exception?.ToDetailedString() ?? "Task is faulted.");
            }
        }

        /// <summary>
        /// Maps the build and its variables to transfer objects, refreshes the UI cache entry for
        /// the build's configuration, and publishes a state change. The old and new state are the
        /// same because the build has just been created.
        /// </summary>
        private void PublishStateChangedMessageForNewBuild(Build build)
        {
            var buildDTO = Mapping<Build, BuildDTO>.Map(build);
            var variableDTOs = default(List<Continua.Variables.Common.DataTransferObjects.VariableDTO>);
            if (build != null && build.Variables != null)
            {
                variableDTOs = Mapping<Continua.Shared.Variables.Variable, Continua.Variables.Common.DataTransferObjects.VariableDTO>
                    .Map(build.Variables.GetAllVariables()).ToList();
            }

            // The cache is keyed by the configuration id taken from the mapped transfer object,
            // together with the build id.
            _buildUIDataCache.UpdateBuild(buildDTO.Configuration.Id, build.Id);
            _messaging.Publish(new BuildStateChangedMessage(buildDTO, build.State, build.State, variableDTOs));
        }

        /// <summary>
        /// Requeues an existing build for a user as a new build of the latest configuration.
        /// Returns null when the configuration is missing or disabled. Throws ValidationException
        /// when variables or repositories of the old build no longer fit. When withOptions is
        /// false, the original priority is reused and the supplied comment is ignored.
        /// Initialisation is started in the background and not awaited.
        /// </summary>
        public Build CreateNewUsersBuildFromExistingBuild(Build build, bool withOptions, bool skipQueueConditions, 
            bool ignoreMissingRepos, Common.BuildPriority buildPriority, string comment, Dictionary<string, string> variables, 
            User user, string clientIpAddress)
        {
            var messages = new List<string>();
            var configuration = build.Configuration;
            _authorizationManager.EnsureHasAllPermissions(configuration, "Builds.Start");
            if (configuration == null || !configuration.Enabled)
            {
                return null;
            }

            _log.Debug("Build Manager", "Creating new manual build for configuration '{0}' of project '{1}' for user '{2}'", configuration.Name, configuration.Project.Name, user.UserName);

            // The new build is based on the latest configuration version, so everything copied
            // from the old build has to exist there.
            var newBuild = new Build(configuration.Latest);
            newBuild.UsesDefaultBranch = build.UsesDefaultBranch;

            newBuild.StartedByUser = user;
            newBuild.Priority = withOptions ? buildPriority : build.Priority;
            newBuild.StartedFromBuild = build;
            newBuild.StartedFromIPAddress = clientIpAddress;
            newBuild.AccumulateChanges = false;

            _log.Debug("Build Manager", "Setting variables for build {0}", build.Id);
            // Every variable of the old build is copied. A value in the supplied dictionary,
            // matched by exact name, replaces the old value.
            var buildVariables = build.Variables.GetAllVariables();
            bool hasProblemUsingVariables = false;
            foreach (var variable in buildVariables)
            {
                try
                {
                    // A variable missing from the latest configuration raises
                    // VariableNotFoundException. It is collected as a message rather than stopping
                    // the loop, so all problems are reported together.
                    var variableValue = variables != null && variables.ContainsKey(variable.Name) ? variables[variable.Name] : variable.Value;
                    newBuild.Variables.SetValue(variable.Name, variableValue);
                }
                catch (VariableNotFoundException)
                {
                    hasProblemUsingVariables = true;
                    messages.Add($"The variable '{variable.Name}' used in build '{build.BuildNumber}' not longer exists the latest configuration");
                }
            }

            // Comments are copied as new Comment objects that keep the original author, post date
            // and edit details.
            if (build.Comments != null)
            {
                foreach (var oldBuildComment in build.Comments)
                {
                    _log.Debug("Build Manager", "Setting comment for build {0}: {1}", newBuild.Id, oldBuildComment);
                    var newComment = new Comment(oldBuildComment.User, oldBuildComment.Message) {
                        PostDate = oldBuildComment.PostDate,
                        LastEditedBy = oldBuildComment.LastEditedBy,
                        LastEditedDate = oldBuildComment.LastEditedDate,
                    };
                    newBuild.Comments.Add(newComment);
                }
            }

            // The extra comment is added only for a requeue with options and only when it is not
            // blank.
            if (withOptions && !string.IsNullOrWhiteSpace(comment))
            {
                _log.Debug("Build Manager", "Setting new comment for build {0}: {1}", newBuild.Id, comment);
                var newComment = new Comment(user, comment);
                newBuild.Comments.Add(newComment);
            }

            // Archived repositories are excluded here. Disabled ones are checked separately below
            // so that they get their own message.
            var validRepositories = build.Configuration.Repositories.Where(x => !x.Archived);
            _log.Debug("Build Manager", "'{0}' repositories found for build {1}", validRepositories.Count(), newBuild.Id);
            foreach (var br in build.BuildRepositories)
            {
                // Old build repositories with no repository are skipped without a message.
                if (br.Repository == null)
                {
                    continue;
                }
                
                // ignoreMissingRepos only suppresses the messages for missing or disabled
                // repositories. Those repositories are still left out of the new build.
                var configurationRepo = validRepositories.FirstOrDefault(r => r.Id == br.Repository.Id);
                if (configurationRepo == null)
                {
                    if (!ignoreMissingRepos)
                    {
                        messages.Add($"The repository '{br.Repository.Name}' used in build '{build.BuildNumber}' not longer exists the latest configuration");
                    }
                    continue;
                }

                if (!configurationRepo.Enabled)
                {
                    if (!ignoreMissingRepos)
                    {
                        messages.Add($"The repository '{br.Repository.Name}' used in build '{build.BuildNumber}' is currently disabled");
                    }

                    continue;
                }

                // Tag, revision and branch details are carried over so the new build uses the same
                // code as the old one.
                var buildRepository = new BuildRepository(newBuild, configurationRepo)
                {
                    TagName = br.TagName,
                    Revision = br.Revision,
                    Branch = br.Branch,
                    BranchDisplayName = br.BranchDisplayName,

                    LatestBranchTag = br.LatestBranchTag,
                    CommitsSinceLatestBranchTag = br.CommitsSinceLatestBranchTag
                };

                // If the old build had changesets marked ToBuild for this repository, the revision
                // of the last one in OrderByLatest order replaces the copied revision.
                var buildChangeset = build.Changesets.Where(bc => bc.ToBuild).Select(bc => bc.Changeset)
                    .Where(c => c.Repository?.Id == configurationRepo.Id).OrderByLatest().LastOrDefault<Changeset>();
                if (buildChangeset != null)
                {
                    buildRepository.Revision = buildChangeset.VCSRevision;
                }

                newBuild.BuildRepositories.Add(buildRepository);
            }

            // All collected problems are thrown together before anything is inserted, so a failed
            // requeue stores nothing.
            if (messages.Count > 0)
            {
                var error = string.Join("; ", messages);
                var url = string.Format("/{0}/ci/builds/RequeueBuildWithOptions/{1}", build.Configuration?.Project?.Slug, build.Id);
                // Pluralises "reason". For example, two messages give "reasons".
                string messageSuffix = messages.Count > 1 ? "s" : string.Empty;
                string msg = $"Cannot requeue build version '{build.BuildNumber}' for the configuration '{configuration.Name}' for the following reason{messageSuffix}: {error}";
                // Variable problems get advice to recreate the variable. Otherwise, for a plain
                // requeue, an HTML link to requeue with options is appended. A requeue with
                // options that fails only on repositories gets no suffix.
                if (hasProblemUsingVariables)
                {
                    msg += ". You will need to recreate the variable before requeuing this build.";
                }
                else if (!withOptions)
                {
                    var link = "<br/><a href=\"" + url + "\" class=\"reBuildWithOptions actionbutton\">[Requeue build with options]</a>";
                    msg += link;
                }

                throw new ValidationException(msg);
            }

            // Versioning runs before the insert and before the build number is logged.
            ApplyVersioningToBuild(configuration, newBuild);
            _session.Database.Insert(newBuild);

            _log.Debug("Build Manager", "Storing new build with id '{0}' and build number '{1}' for configuration '{2}' of project '{3}' for user '{4}'",
                newBuild.Id, newBuild.BuildNumber, configuration.Name, configuration.Project.Name, user.UserName);
            _session.Database.SaveChanges();

            // When the license check fails, the method returns before the workspace, hash and
            // initialisation task are set up.
            if (!MeetsLicenseRequirement(configuration))
            {
                UpdateStatus(build, BuildState.BuildFailed, "Build has actions that require a license but no license was found.");
                return build;
            }

            // A fresh workspace is always created here, and the hash is computed the same way as
            // in AssociateBuildRepositories so both paths produce comparable values.
            newBuild.Workspace = new Workspace(newBuild);
            newBuild.RepoBranchHashCode = newBuild.BuildRepositories.Select(br => new
            {
                RepoId = br.Repository.Id,
                Branch = br.Branch
            }).OrderBy(x => x.RepoId).GetSequenceHashCode();
            _session.Database.SaveChanges();

            // Initialisation runs on a background task and receives only the build id. The method
            // returns the new build without waiting, and the continuation runs synchronously when
            // the task finishes.
            _taskFactory.StartNew(() =>
            {
                _log.Debug("Build Manager", "Initialising build {0}", newBuild.Id);
                const BuildChangesetAssociationOptions associationOptions = BuildChangesetAssociationOptions.None;
                InitialiseUsersBuildRepositories(associationOptions, newBuild.Id, false, skipQueueConditions);

            }).ContinueWith(OnInitialiseBuildTaskComplete, TaskContinuationOptions.ExecuteSynchronously);

            return newBuild;
        }
        
        /// <summary>
        /// Returns false only when at least one stage of the latest configuration requires a
        /// license and the controller reports fewer than two build licences. For example, one
        /// licensed stage with 1 licence gives false, and with 2 gives true. A configuration with
        /// no stages gives true.
        /// </summary>
        private bool MeetsLicenseRequirement(Configuration configuration)
        {
            bool requiresLicense = false;
            configuration.Latest.Stages.Each(x =>
            {
                requiresLicense = requiresLicense || x.RequiresLicense;
            });

            if (requiresLicense && _buildController.TotalBuildLicences < 2)
            {
                return false;
            }

            return true;
        }
    }
}
