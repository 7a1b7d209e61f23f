/*
 * Works out which finished builds to clean up and removes the parts of them that the build cleanup
 * rules name: files in the server workspace, unit test results, agent workspaces or the whole
 * build record. It also stores and reads the cleanup policies and rules through the session
 * database. Rules are layered from global to project to configuration by Override. SelectBuilds
 * turns the layered rules into a map from build id to CleanupFlags. The three public cleanup entry
 * points each build such a map and pass it to CleanupBuilds, which runs CleanupBuild,
 * DeleteWorkspaceFiles and DeleteBuild per build and then calls the agents once. Start and
 * completion messages carrying the run's metrics are published around each of the two
 * configuration-level runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Alphaleonis.Win32.Filesystem;
using Continua.Core.Entities;
using Continua.Modules.Builds.Agents;
using Continua.Modules.Builds.BuildUI.Cache;
using Continua.Modules.Builds.Common;
using Continua.Modules.Builds.Data.Dapper;
using Continua.Modules.Builds.EventHandlers.Entities;
using Continua.Modules.Builds.Logging;
using Continua.Modules.Builds.Reports;
using Continua.Modules.Builds.UnitTests;
using Continua.Shared.Data;
using Continua.Shared.Exceptions;
using Continua.Shared.Logging;
using Continua.Shared.Messaging;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Keeps the build cleanup policies (when to run, agent workspace options) and their rules at
    /// global, project and configuration level, and applies the rules: each enabled rule that a
    /// configuration inherits, and no narrower rule overrides, selects the finished builds past its
    /// kept ones, and the rule's cleanup options say what goes of them. Pinned builds are kept.
    /// </summary>
    public class BuildExpirationPolicyManager : IBuildExpirationPolicyManager
    {
        /// <summary>
        /// Category under which every error logged by this class is filed.
        /// </summary>
        private const string LogCategory = "Build Cleanup";

        /// <summary>
        /// All seven flags. Used for builds the user deleted and for whole-configuration cleanup,
        /// and substituted whenever Builds is among a build's flags, so removing a build record
        /// also removes its files, tests and workspaces.
        /// </summary>
        private const CleanupFlags EverythingOfABuild = CleanupFlags.Artifacts | CleanupFlags.Logs | CleanupFlags.Builds | CleanupFlags.UnitTests
            | CleanupFlags.OtherFiles | CleanupFlags.AgentWorkspace | CleanupFlags.Reports;

        /// <summary>
        /// The unit of work behind every read and write here. Each build saves on its own, and a
        /// failed build rolls it back and resets it.
        /// </summary>
        private readonly ISession _session;
        private readonly ILogger _log;
        private readonly IDatabaseFactory _databaseFactory;
        private readonly IBuildManager _buildManager;
        private readonly IUnitTestManager _unitTestManager;
        private readonly IBuildUIDataCache _buildUIDataCache;
        private readonly IServerAgentController _agentController;
        private readonly IMessageBroker _messageBroker;

        public BuildExpirationPolicyManager(ISession session, ILogger log, IDatabaseFactory databaseFactory, IBuildManager buildManager, IUnitTestManager unitTestManager,
            IBuildUIDataCache buildUIDataCache, IServerAgentController agentController, IMessageBroker messageBroker)
        {
            _session = session;
            _log = log;
            _databaseFactory = databaseFactory;
            _buildManager = buildManager;
            _unitTestManager = unitTestManager;
            _buildUIDataCache = buildUIDataCache;
            _agentController = agentController;
            _messageBroker = messageBroker;
        }

        #region Policy Details

        public IList<BuildCleanupPolicyRule> GetAllPolicyRules(Guid? projectId, Guid? configurationId) => throw new NotSupportedException();

        /// <summary>
        /// These four lookups go through a new BuildExpiryPolicyData over the database factory
        /// instead of the session.
        /// </summary>
        public IList<Project> GetProjectsWithPolicyRules()
        {
            return new BuildExpiryPolicyData(_databaseFactory).GetProjectsWithCleanupPolicyRules();
        }

        public IList<Configuration> GetConfigurationsWithPolicyRules(Guid? projectId = null)
        {
            return new BuildExpiryPolicyData(_databaseFactory).GetConfigurationsWithCleanupPolicyRules(projectId);
        }

        public IList<Project> GetProjectsWithPolicies()
        {
            return new BuildExpiryPolicyData(_databaseFactory).GetProjectsWithCleanupPolicy();
        }

        public IList<Configuration> GetConfigurationsWithPolicies(Guid? projectId = null)
        {
            return new BuildExpiryPolicyData(_databaseFactory).GetConfigurationsWithCleanupPolicy(projectId);
        }

        public IList<BuildCleanupPolicyRule> GetGlobalPolicyRules()
        {
            // A global rule is one with neither a project nor a configuration id.
            return Rules().Where(x => x.ProjectId == null && x.ConfigurationId == null).ToList();
        }

        public IList<BuildCleanupPolicyRule> GetEffectivePolicyRulesForProject(Guid projectId)
        {
            // The global rules lose those that a project rule overrides, and the project rules are
            // appended. Rules() loads every rule on each call.
            return Override(GetGlobalPolicyRules(), Rules().Where(x => x.ProjectId == projectId && x.ConfigurationId == null).ToList());
        }

        public IList<BuildCleanupPolicyRule> GetEffectivePolicyRulesForConfiguration(Guid configurationId, Guid projectId)
        {
            // Matched on configuration id alone. Example: global G1 and G2, project P1 overriding
            // G1, configuration C1 overriding P1. The project step gives G2, P1; the configuration
            // step removes P1 and gives G2, C1.
            return Override(GetEffectivePolicyRulesForProject(projectId), Rules().Where(x => x.ConfigurationId == configurationId).ToList());
        }

        public BuildCleanupPolicyRule GetPolicyRule(Guid policyRuleId)
        {
            return _session.Database.Get<BuildCleanupPolicyRule>(policyRuleId);
        }

        public Guid CreateOrUpdatePolicyRule(BuildCleanupPolicyRule policyRule)
        {
            // Stamped on every save, whether the rule is new or not.
            policyRule.LastModified = DateTime.UtcNow;
            // Only a rule without an id is inserted. One that already has an id is just saved, and
            // the id is read after saving.
            if (policyRule.Id == Guid.Empty)
                _session.Database.Insert(policyRule);

            _session.Database.SaveChanges();
            return policyRule.Id;
        }

        public bool DeletePolicyRule(Guid policyRuleId)
        {
            var rule = GetPolicyRule(policyRuleId);
            // Returns false for an unknown id, and nothing is changed.
            if (rule == null)
                return false;

            // Rules that overrode this one stand on their own from now on.
            foreach (var overriding in Rules().Where(x => x.OverridesPolicyRuleId == policyRuleId))
                overriding.OverridesPolicyRuleId = null;

            // The cleared override links and the delete go to the database in the one SaveChanges
            // below.
            _session.Database.Delete(rule);
            _session.Database.SaveChanges();
            return true;
        }

        public BuildCleanupPolicyRule RemoveRuleOverrideById(Guid policyRuleId)
        {
            var rule = GetPolicyRule(policyRuleId);
            // Returns null when the rule is unknown or overrides nothing.
            if (rule?.OverridesPolicyRuleId == null)
                return null;

            // The overridden rule applies again.
            var overridden = GetPolicyRule(rule.OverridesPolicyRuleId.Value);
            // The overridden rule was fetched before this delete. It is returned so the caller
            // gets the rule that applies in its place.
            DeletePolicyRule(policyRuleId);
            return overridden;
        }

        #endregion

        #region Policy Management

        public BuildCleanupPolicy GetGlobalPolicy()
        {
            // The first policy with no project and no configuration. If none exists, a default is
            // inserted and saved, so this never returns null.
            var policy = Policies().FirstOrDefault(x => x.ProjectId == null && x.ConfigurationId == null);
            if (policy != null)
                return policy;

            policy = BuildCleanupPolicy.Default();
            _session.Database.Insert(policy);
            _session.Database.SaveChanges();
            return policy;
        }

        public BuildCleanupPolicy CreatePolicy(Project project, Configuration configuration)
        {
            // With both arguments null this finds the global policy, which GetGlobalPolicy creates
            // if needed, so the global policy is never duplicated.
            var policy = GetPolicy(project?.Id, configuration?.Id);
            if (policy != null)
                return policy;

            policy = BuildCleanupPolicy.Default();
            policy.ProjectId = project?.Id;
            policy.ConfigurationId = configuration?.Id;
            // Unlike GetGlobalPolicy, no SaveChanges follows this insert.
            _session.Database.Insert(policy);
            return policy;
        }

        public BuildCleanupPolicy GetPolicy(Guid? projectId, Guid? configurationId)
        {
            // A configuration id takes precedence and the project id is then ignored. Project and
            // configuration lookups return null when no policy exists; only the global branch is
            // never null.
            if (configurationId != null)
                return Policies().FirstOrDefault(x => x.ConfigurationId == configurationId);
            if (projectId != null)
                return Policies().FirstOrDefault(x => x.ProjectId == projectId && x.ConfigurationId == null);

            return GetGlobalPolicy();
        }

        public BuildCleanupPolicy GetPolicy(Guid id)
        {
            return _session.Database.Get<BuildCleanupPolicy>(id);
        }

        public BuildCleanupPolicy GetEffectivePolicyForProject(Guid projectId)
        {
            // A project without its own policy falls back to the global one.
            return GetPolicy(projectId, null) ?? GetGlobalPolicy();
        }

        public BuildCleanupPolicy GetEffectivePolicyForConfiguration(Configuration configuration)
        {
            // Needs configuration.Project to be set. Falls back from configuration to project to
            // global.
            return GetPolicy(configuration.Project.Id, configuration.Id) ?? GetEffectivePolicyForProject(configuration.Project.Id);
        }

        public void DeletePolicy(BuildCleanupPolicy policy)
        {
            // A null policy is ignored.
            if (policy == null)
                return;

            _session.Database.Delete(policy);
            _session.Database.SaveChanges();
        }

        public void ClonePolicy(Configuration oldConfig, Configuration newConfig) => throw new NotSupportedException();

        public void ClonePolicy(Project oldProject, Project newProject) => throw new NotSupportedException();

        public void ExecuteStagePromotionCheck() => throw new NotSupportedException();

        public void MigrateAllPoliciesToIncludeUnitTests() => throw new NotSupportedException();

        #endregion

        #region Cleanup and Delete Builds

        /// <summary>
        /// Runs the rules now for every configuration in the scope and sets the scope's policy's
        /// LastExecuted. The server module's daily task (once a policy's hour has come) and the
        /// user's run-now calls both run it at once, so runNow changes nothing.
        /// </summary>
        public void ExecutePolicies(bool runNow = false, bool includeBuildsAlreadyCleanedUp = false, Guid? projectId = null, Guid? configurationId = null)
        {
            // Read before the configuration query below, for the reason given on CleanupBuilds.
            var legacyUnitTestsExist = _unitTestManager.LegacyUnitTestsExist();
            var query = _session.Database.Query<Configuration>();
            // Configuration id takes precedence over project id. With neither, every configuration
            // is taken, archived ones included.
            if (configurationId != null)
                query = query.Where(x => x.Id == configurationId.Value);
            else if (projectId != null)
                query = query.Where(x => x.Project.Id == projectId.Value);
            var configurations = query.ToList();

            // Names for the messages: the single configuration, if there is one, and the project,
            // looked up by id or taken from that configuration. For a run over all configurations
            // both names are null.
            var single = configurationId != null ? configurations.FirstOrDefault() : null;
            var project = projectId != null ? _session.Database.Get<Project>(projectId.Value) : single?.Project;
            var started = new CleanupStartedMessage(single?.Name, project?.Name);
            _messageBroker.Publish(started);

            var metrics = new CleanupMetrics();
            // One call for all configurations, returning a map from configuration id to its
            // builds. A configuration missing from the map has no builds.
            var buildInfos = _buildManager.GetBuildCleanupInfoDictionaryForConfigurationList(configurations.Select(x => x.Id).ToList(), BuildFetchType.All);
            var selected = new Dictionary<int, CleanupFlags>();
            foreach (var configuration in configurations)
            {
                // Counts every configuration in scope, whether or not it has builds.
                if (configuration.Archived)
                    metrics.TotalArchivedConfigurations++;
                else
                    metrics.TotalNonArchivedConfigurations++;

                if (!buildInfos.TryGetValue(configuration.Id, out var builds))
                {
                    if (configuration.Archived)
                        metrics.ArchivedConfigurationsWithoutBuilds++;
                    else
                        metrics.NonArchivedConfigurationsWithoutBuilds++;
                    continue;
                }

                // Enabled is filtered only after overriding, so a disabled narrower rule that
                // overrides a wider one still switches that wider rule off.
                var rules = GetEffectivePolicyRulesForConfiguration(configuration.Id, configuration.Project.Id).Where(x => x.Enabled).ToList();
                foreach (var pair in SelectBuilds(builds, rules, includeBuildsAlreadyCleanedUp))
                    selected.Add(pair.Key, pair.Value);
            }

            // All configurations' selections are cleaned in a single pass after selection, so
            // agent workspaces go in one call.
            CleanupBuilds(selected, metrics, legacyUnitTestsExist);

            // Only the scope's own policy is stamped. A project or configuration with no policy
            // gets no LastExecuted, and a run with no scope stamps the global policy.
            var policy = GetPolicy(projectId, configurationId);
            if (policy != null)
            {
                policy.LastExecuted = DateTime.UtcNow;
                _session.Database.SaveChanges();
            }

            // FirstErrorMessage carries the first error stored during the run, if any.
            _messageBroker.Publish(new CleanupCompletedMessage(started.ConfigurationName, started.ProjectName, metrics, started.StartedUtc) { ErrorMessage = metrics.FirstErrorMessage });
        }

        /// <summary>
        /// Ignores the rules: every finished build of the configuration is removed whole, pinned
        /// ones only when includePinnedBuilds is set. No policy's LastExecuted is touched.
        /// </summary>
        public void CleanupConfigurationBuilds(Guid configurationId, string configurationName, bool includePinnedBuilds)
        {
            var legacyUnitTestsExist = _unitTestManager.LegacyUnitTestsExist();
            var configuration = _session.Database.Get<Configuration>(configurationId);
            // The caller's configurationName is used for the messages, and the project name is
            // null when the configuration is not found.
            var started = new CleanupStartedMessage(configurationName, configuration?.Project.Name);
            _messageBroker.Publish(started);

            var metrics = new CleanupMetrics { ConfigurationsToCleanAll = 1 };
            // TryGetValue leaves builds null when the configuration has no builds, which the ??
            // below turns into an empty selection.
            _buildManager.GetBuildCleanupInfoDictionaryForConfigurationList(new List<Guid> { configurationId }, BuildFetchType.All)
                .TryGetValue(configurationId, out var builds);
            var selected = (builds ?? new List<BuildCleanupInfo>())
                .Where(x => x.State.IsFinished() && (includePinnedBuilds || x.Pinned == null))
                .ToDictionary(x => x.Id, x => EverythingOfABuild);

            CleanupBuilds(selected, metrics, legacyUnitTestsExist);

            _messageBroker.Publish(new CleanupCompletedMessage(configurationName, started.ProjectName, metrics, started.StartedUtc) { ErrorMessage = metrics.FirstErrorMessage });
        }

        /// <summary>
        /// Returns true for a build that no longer exists, as there is nothing left to do, and
        /// false when any error occurred.
        /// </summary>
        public bool CleanupBuild(int buildId)
        {
            try
            {
                var legacyUnitTestsExist = _unitTestManager.LegacyUnitTestsExist();
                var build = _session.Database.Get<Build>(buildId);
                if (build == null)
                    return true;

                // A build the user deleted goes whole; any other goes as far as its rules say.
                var selected = new Dictionary<int, CleanupFlags>();
                // A pending-delete build is taken whole even if pinned or unfinished, since
                // SelectBuilds is not consulted.
                if (build.State == BuildState.PendingDelete)
                {
                    selected.Add(buildId, EverythingOfABuild);
                }
                else
                {
                    var configuration = build.Configuration;
                    // Selection runs over all the configuration's builds because this build's
                    // position among them decides whether MinimumBuilds keeps it. Only this
                    // build's flags are then taken.
                    _buildManager.GetBuildCleanupInfoDictionaryForConfigurationList(new List<Guid> { configuration.Id }, BuildFetchType.All)
                        .TryGetValue(configuration.Id, out var builds);
                    var rules = GetEffectivePolicyRulesForConfiguration(configuration.Id, configuration.Project.Id).Where(x => x.Enabled).ToList();
                    if (SelectBuilds(builds ?? new List<BuildCleanupInfo>(), rules, false).TryGetValue(buildId, out var flags))
                        selected.Add(buildId, flags);
                }

                var metrics = new CleanupMetrics();
                CleanupBuilds(selected, metrics, legacyUnitTestsExist);
                // CleanupBuilds catches per-build errors, so they arrive here through the metrics
                // and not as exceptions.
                return !metrics.ErrorsOccurred;
            }
            catch (Exception ex)
            {
                _log.Error(LogCategory, "An error occurred while cleaning up build with id {0}. Details: {1}", buildId, ex.ToDetailedString());
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Loads every rule; all filtering is done in memory by the callers.
        /// </summary>
        private IList<BuildCleanupPolicyRule> Rules()
        {
            return _session.Database.Query<BuildCleanupPolicyRule>(false).ToList();
        }

        private IList<BuildCleanupPolicy> Policies()
        {
            return _session.Database.Query<BuildCleanupPolicy>(false).ToList();
        }

        /// <summary>
        /// The wider scope's rules less those that a narrower rule overrides, then the narrower ones.
        /// </summary>
        private static IList<BuildCleanupPolicyRule> Override(IList<BuildCleanupPolicyRule> wider, IList<BuildCleanupPolicyRule> narrower)
        {
            // Ids of the wider rules that some narrower rule names in OverridesPolicyRuleId.
            var overridden = new HashSet<Guid>(narrower.Where(x => x.OverridesPolicyRuleId != null).Select(x => x.OverridesPolicyRuleId.Value));
            return wider.Where(x => !overridden.Contains(x.Id)).Concat(narrower).ToList();
        }

        /// <summary>
        /// What each rule takes of a configuration's finished, unpinned builds, newest first: none of
        /// the first MinimumBuilds; past them, every build after the first MaximumBuilds and every
        /// build finished more than ExpiryCount days, weeks or months ago. A zero maximum or expiry
        /// count sets no such limit.
        /// </summary>
        private static Dictionary<int, CleanupFlags> SelectBuilds(IEnumerable<BuildCleanupInfo> builds, IList<BuildCleanupPolicyRule> rules, bool includeBuildsAlreadyCleanedUp)
        {
            // Newest first by id, so i below is a build's position counted from the newest.
            var candidates = builds.Where(x => x.Pinned == null && x.State.IsFinished()).OrderByDescending(x => x.Id).ToList();
            var selected = new Dictionary<int, CleanupFlags>();
            foreach (var rule in rules)
            {
                DateTime? expired = null;
                // A zero ExpiryCount leaves expired null, and the rule then selects by
                // MaximumBuilds alone.
                if (rule.ExpiryCount > 0)
                {
                    var now = DateTime.UtcNow;
                    // Months use calendar months; weeks are seven days and any other type one day.
                    // Example: ExpiryCount 2 with Weeks gives now minus 14 days.
                    expired = rule.ExpiryType == BuildExpiryType.Months ? now.AddMonths(-rule.ExpiryCount)
                        : now.AddDays(-rule.ExpiryCount * (rule.ExpiryType == BuildExpiryType.Weeks ? 7 : 1));
                }

                // Starting at MinimumBuilds keeps the newest ones out of this rule's reach.
                // Example: minimum 5, maximum 10, 12 candidates: indexes 10 and 11 go by count,
                // and 5 to 9 go only if they finished before the expiry date.
                for (var i = rule.MinimumBuilds; i < candidates.Count; i++)
                {
                    var build = candidates[i];
                    if ((rule.MaximumBuilds > 0 && i >= rule.MaximumBuilds) || (expired != null && build.Finished < expired))
                        selected[build.Id] = (selected.TryGetValue(build.Id, out var flags) ? flags : CleanupFlags.None) | rule.CleanupOptions;
                }
            }

            // The loop runs over candidates, not over the dictionary, so entries can be removed
            // from selected inside it.
            foreach (var build in candidates.Where(x => selected.ContainsKey(x.Id)))
            {
                // Parts already recorded in CleanedUp are dropped unless asked for again. Example:
                // Artifacts|Logs selected with Logs already cleaned leaves Artifacts. A build left
                // with nothing is removed, so it is not counted as a build to clean.
                var flags = includeBuildsAlreadyCleanedUp ? selected[build.Id] : selected[build.Id] & ~build.CleanedUp;
                if (flags == CleanupFlags.None)
                    selected.Remove(build.Id);
                else
                    selected[build.Id] = flags;
            }

            return selected;
        }

        /// <summary>
        /// Removes of each build what its flags say, then has the agents delete the workspaces of
        /// those that lose their agent workspace. A build that fails is counted and left. Whether the
        /// legacy unit test table is there is checked before the session reads any build: the check
        /// drops an empty table, which waits for every transaction that has read the builds table.
        /// </summary>
        private void CleanupBuilds(IDictionary<int, CleanupFlags> selected, CleanupMetrics metrics, bool legacyUnitTestsExist)
        {
            // Counts every selected build, including those that fail below.
            metrics.BuildsToClean += selected.Count;
            var agentWorkspaces = new List<int>();
            foreach (var pair in selected)
            {
                try
                {
                    // Removing the build record takes everything else of it too.
                    var flags = pair.Value.HasFlag(CleanupFlags.Builds) ? EverythingOfABuild : pair.Value;
                    CleanupBuild(_session.Database.Get<Build>(pair.Key), flags, metrics, legacyUnitTestsExist);
                    // Added only after the build succeeded, since a failure skips this line.
                    if (flags.HasFlag(CleanupFlags.AgentWorkspace))
                        agentWorkspaces.Add(pair.Key);
                }
                catch (Exception ex)
                {
                    metrics.BuildCleanupErrors++;
                    metrics.StoreErrorMessage(ex.Message);
                    _log.Error(LogCategory, "An error occurred while cleaning up build with id {0}. Details: {1}", pair.Key, ex.ToDetailedString());
                    // Earlier builds are already saved. The rollback and reset discard only this
                    // build's changes and let the next build start from a fresh session state.
                    _session.Database.RollbackTransaction(true);
                    _session.Database.Reset();
                }
            }

            if (agentWorkspaces.Count == 0)
                return;

            try
            {
                // One call for all the builds. If it fails, every one of them is counted as a
                // workspace error.
                _agentController.DeleteWorkspaces(agentWorkspaces);
                metrics.AgentWorkspacesCleaned += agentWorkspaces.Count;
            }
            catch (Exception ex)
            {
                metrics.AgentWorkspaceCleanupErrors += agentWorkspaces.Count;
                metrics.StoreErrorMessage(ex.Message);
                _log.Error(LogCategory, "An error occurred while deleting the agent workspaces of builds {0}. Details: {1}", string.Join(", ", agentWorkspaces), ex.ToDetailedString());
            }
        }

        private void CleanupBuild(Build build, CleanupFlags flags, CleanupMetrics metrics, bool legacyUnitTestsExist)
        {
            // Read up front so the cache can still be told about the build after its record is
            // deleted.
            var configurationId = build.Configuration.Id;

            // Test results go per stage, and the count rises once per build, not once per test.
            if (flags.HasFlag(CleanupFlags.UnitTests))
            {
                foreach (var stage in build.Stages)
                    _unitTestManager.RemoveUnitTests(stage.Id, build.Id);
                metrics.UnitTestsCleaned++;
            }

            // Files go before the record, since the folder comes from build.Workspace, which is
            // deleted with the build.
            DeleteWorkspaceFiles(build, flags, metrics);

            // A deleted build leaves the UI cache, and the method returns before CleanedUp is
            // touched.
            if (flags.HasFlag(CleanupFlags.Builds))
            {
                DeleteBuild(build, legacyUnitTestsExist);
                _session.Database.SaveChanges();
                metrics.BuildsCleaned++;
                _buildUIDataCache.RemoveBuild(configurationId, build.Id);
                return;
            }

            // Merging into CleanedUp lets later runs skip these parts, as SelectBuilds subtracts
            // them.
            build.CleanedUp |= flags;
            _session.Database.SaveChanges();
            _buildUIDataCache.UpdateBuild(configurationId, build.Id);
        }

        /// <summary>
        /// Deletes the build's server workspace files of the kinds the flags name: artifacts (the
        /// files registered as such), logs, reports and the other files; the whole folder with the
        /// build.
        /// </summary>
        private void DeleteWorkspaceFiles(Build build, CleanupFlags flags, CleanupMetrics metrics)
        {
            // With no workspace or no folder on disk no files are deleted, yet the metrics below
            // still count and artifacts are still marked deleted.
            var folder = build.Workspace?.LocalLocation;
            var exists = folder != null && Directory.Exists(folder);

            // The whole folder goes recursively. It is counted even when it was not there.
            if (flags.HasFlag(CleanupFlags.Builds))
            {
                if (exists)
                    Directory.Delete(folder, true);
                metrics.IncrementServerWorkspacesCleaned();
                return;
            }

            if (exists)
            {
                // Paths are normalised by FullPath and compared without regard to case, so
                // registered artifacts match the files found on disk.
                var artifacts = new HashSet<string>(build.Artifacts.Select(x => FullPath(Shared.Utils.PathUtilities.Combine(folder, x.RelativePath, x.FileName))), StringComparer.OrdinalIgnoreCase);
                // A missing manifest gives an empty set, and definitions without a file name are
                // skipped.
                var reports = new HashSet<string>((ReportUtilities.DeserialiseReportDefinitions(folder) ?? new List<Common.Services.DataTransferObjects.BuildReportDefinitionDTO>())
                    .Where(x => !string.IsNullOrEmpty(x.Filename)).Select(x => FullPath(x.Filename)), StringComparer.OrdinalIgnoreCase);
                // The trailing separator makes the prefix test match only files inside the folder.
                // For example, a folder ending in Logs\ does not match a file under LogsOld\.
                var reportFolder = FullPath(Path.Combine(folder, Path.GetDirectoryName(ReportUtilities.ReportsManifestRelativeFilePath))) + Path.DirectorySeparatorChar;
                var logFolder = FullPath(Path.GetDirectoryName(SQLiteLogSession.GetFilePath(folder))) + Path.DirectorySeparatorChar;
                var legacyLog = FullPath(SQLiteLogSession.GetLegacyFilePath(folder));

                foreach (var file in Directory.GetFiles(folder, "*", System.IO.SearchOption.AllDirectories).Select(FullPath))
                {
                    // Checked in order: log, then artifact, then report, else other. A registered
                    // artifact in the log folder therefore counts as a log.
                    var kind = file.StartsWith(logFolder) || file == legacyLog ? CleanupFlags.Logs
                        : artifacts.Contains(file) ? CleanupFlags.Artifacts
                        : reports.Contains(file) || file.StartsWith(reportFolder) ? CleanupFlags.Reports
                        : CleanupFlags.OtherFiles;
                    // Only files are deleted; folders stay even when emptied.
                    if (flags.HasFlag(kind))
                        File.Delete(file);
                }
            }

            // Artifact rows are marked deleted, not removed, and counted once per build.
            if (flags.HasFlag(CleanupFlags.Artifacts))
            {
                foreach (var artifact in build.Artifacts)
                    artifact.Deleted = true;
                metrics.ArtifactsCleaned++;
            }

            if (flags.HasFlag(CleanupFlags.Logs))
                metrics.LogsCleaned++;
            if (flags.HasFlag(CleanupFlags.Reports))
                metrics.ReportsCleaned++;
            if (flags.HasFlag(CleanupFlags.OtherFiles))
                metrics.OtherFilesCleaned++;
        }

        /// <summary>
        /// Deletes the build with its stages, metrics, comments, tags, changeset links, repositories,
        /// artifacts, workspace and variables (the mapping cascades), after the rows that refer to
        /// it by id alone.
        /// </summary>
        private void DeleteBuild(Build build, bool legacyUnitTestsExist)
        {
            // The cast gives access to query-language bulk statements. These run at once, before
            // the build itself is deleted at the caller's SaveChanges.
            var database = (IDatabaseNH)_session.Database;
            // Status and event handler rows refer to the build by id alone, so deleting the build
            // would not remove them.
            database.CreateQuery($"delete from {typeof(BuildStatus).FullName} where BuildId = :id").SetInt32("id", build.Id).ExecuteUpdate();
            database.CreateQuery($"delete from {typeof(BuildEventHandlerBuildData).FullName} where BuildId = :id").SetInt32("id", build.Id).ExecuteUpdate();
            // Builds started from this one lose that link instead of pointing at a deleted build.
            database.CreateQuery($"update {typeof(Build).FullName} set StartedFromBuild = null where StartedFromBuild.Id = :id").SetInt32("id", build.Id).ExecuteUpdate();
            // The legacy table is touched only if the earlier check found it.
            if (legacyUnitTestsExist)
                database.CreateQuery($"delete from {typeof(LegacyUnitTest).FullName} where BuildId = :id").SetInt32("id", build.Id).ExecuteUpdate();

            // Stages, artifacts, workspace and the other children go with the build through the
            // mapping.
            _session.Database.Delete(build);
        }

        private static string FullPath(string path)
        {
            // Backslashes become forward slashes before GetFullPath, so both separator styles
            // resolve to one form. Relative paths resolve against the current directory.
            return System.IO.Path.GetFullPath(path.Replace('\\', '/'));
        }
    }
}
