using Continua.Common.Enums;
using System;
using System.Collections.Generic;
using Continua.Common;
using Continua.Core.Entities;
using Continua.DTO;

namespace Continua.Modules.Builds
{
    /// <summary>
    /// Manages build cleanup policies and their rules at global, project and configuration level,
    /// and applies them to builds.
    /// </summary>
    public interface IBuildExpirationPolicyManager
    {
        #region Policy Details

        /// <summary>
        /// Gets all policy rules that apply either globally, or for a specified project or configuration.
        /// </summary>
        /// <param name="projectId">Passing the project id will include policy rules for the project.</param>
        /// <param name="configurationId">Passing the configuration will include policy rules for configuration.</param>
        /// <returns>The policy rules that apply to the specified criteria.</returns>
        IList<BuildCleanupPolicyRule> GetAllPolicyRules(Guid? projectId, Guid? configurationId);

        /// <summary>
        /// Gets all the projects that have configured policy rules.
        /// </summary>
        /// <returns>All the projects that have configured policy rules.</returns>
        IList<Project> GetProjectsWithPolicyRules();

        /// <summary>
        /// Gets all the configurations that have configured policy rules.
        /// </summary>
        /// <param name="projectId">The ID of the project to which to limit the search.</param>
        /// <returns>All the configurations that have configured policy rules.</returns>
        IList<Configuration> GetConfigurationsWithPolicyRules(Guid? projectId = null);
        /// <summary>
        /// Both ids are needed, so configuration rules can be combined with the rules of its
        /// project.
        /// </summary>
        IList<BuildCleanupPolicyRule> GetEffectivePolicyRulesForConfiguration(Guid configurationId, Guid projectId);
        #endregion

        #region Cleanup and Delete Builds

        /// <summary>
        /// includePinnedBuilds decides whether pinned builds are cleaned up too.
        /// </summary>
        void CleanupConfigurationBuilds(Guid configurationId, string configurationName, bool includePinnedBuilds);

        /// <summary>
        /// Check and delete (or move to recycle bin) a single build according to the policy set up on the configuration or project.
        /// </summary>
        /// <param name="buildId">The id of the build to process.</param>
        /// <returns>True if the build was processed successfully, false if an exception occurred.</returns>
        bool CleanupBuild(int buildId);


        #endregion

        #region Policy Management

        /// <summary>
        /// Gets the global policy.
        /// </summary>
        BuildCleanupPolicy GetGlobalPolicy();

        /// <summary>
        /// Creates a new policy that overrides the project policy.
        /// </summary>
        BuildCleanupPolicy CreatePolicy(Project project, Configuration configuration);

        /// <summary>
        /// Gets the policy associated with the specified project or configuration, or the global policy is both are null.
        /// </summary>
        BuildCleanupPolicy GetPolicy(Guid? projectId, Guid? configurationId);

        /// <summary>
        /// Gets the policy with the given id.
        /// </summary>
        BuildCleanupPolicy GetPolicy(Guid id);

        /// <summary>
        /// Gets the effective policy for the project.
        /// </summary>
        /// <param name="projectId">This is the repository id not the project id.</param>
        /// <returns>The effective policy.</returns>
        BuildCleanupPolicy GetEffectivePolicyForProject(Guid projectId);

        /// <summary>
        /// Gets the effective policy for the configuration.
        /// </summary>
        /// <param name="configuration">The configuration.</param>
        /// <returns>The effective policy.</returns>
        BuildCleanupPolicy GetEffectivePolicyForConfiguration(Configuration configuration);

        /// <summary>
        /// Deletes a policy.
        /// </summary>
        void DeletePolicy(BuildCleanupPolicy policy);

        /// <summary>
        /// Replaces references to the old configuration with the new configuration.
        /// </summary>
        void ClonePolicy(Configuration oldConfig, Configuration newConfig);

        /// <summary>
        /// Replaces references to the old project with the new project.
        /// </summary>
        void ClonePolicy(Project oldProject, Project newProject);
        #endregion

        /// <summary>
        /// All arguments are optional; the ids limit the run to one project or configuration.
        /// </summary>
        void ExecutePolicies(bool runNow = false, bool includeBuildsAlreadyCleanedUp = false, Guid? projectId = null,
            Guid? configurationId = null);

        /// <summary>
        /// Runs the stage promotion check.
        /// </summary>
        void ExecuteStagePromotionCheck();

        void MigrateAllPoliciesToIncludeUnitTests();

        IList<Configuration> GetConfigurationsWithPolicies(Guid? projectId = null);
        IList<Project> GetProjectsWithPolicies();
        IList<BuildCleanupPolicyRule> GetGlobalPolicyRules();
        IList<BuildCleanupPolicyRule> GetEffectivePolicyRulesForProject(Guid projectId);
        BuildCleanupPolicyRule GetPolicyRule(Guid policyRuleId);
        /// <summary>
        /// The bool reports whether the rule was deleted.
        /// </summary>
        bool DeletePolicyRule(Guid policyRuleId);
        /// <summary>
        /// Returns the id of the rule that was created or updated.
        /// </summary>
        Guid CreateOrUpdatePolicyRule(BuildCleanupPolicyRule policyRule);

        /// <summary>
        /// Removes an override rule by its id and returns a rule.
        /// </summary>
        BuildCleanupPolicyRule RemoveRuleOverrideById(Guid policyRuleId);
    }
}
