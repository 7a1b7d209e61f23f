using System;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// A cleanup rule as the cleanup page of one scope (global, project or configuration) lists
    /// it: whether it comes from a wider scope or overrides one, and the links to act on it.
    /// </summary>
    public class CleanupPolicyRuleModel : BuildCleanupPolicyRuleDTO
    {
        public CleanupPolicyRuleModel(BuildCleanupPolicyRuleDTO rule, Guid? configurationId, Guid? projectId) : base(rule.Id)
        {
            Enabled = rule.Enabled;
            ProjectId = rule.ProjectId;
            ProjectSlug = rule.ProjectSlug;
            ConfigurationId = rule.ConfigurationId;
            ExpiryType = rule.ExpiryType;
            ExpiryCount = rule.ExpiryCount;
            MinimumBuilds = rule.MinimumBuilds;
            MaximumBuilds = rule.MaximumBuilds;
            CleanupOptions = rule.CleanupOptions;
            OverridesPolicyRuleId = rule.OverridesPolicyRuleId;
            OverridesProjectPolicyRule = rule.OverridesProjectPolicyRule;

            // A rule is inherited when it is not defined at the scope of the page.
            if (configurationId.HasValue)
            {
                Inherited = rule.ConfigurationId != configurationId;
            }
            else if (projectId.HasValue)
            {
                Inherited = rule.ConfigurationId.HasValue || rule.ProjectId != projectId;
            }
        }

        public bool Inherited { get; }

        public bool Overrides => OverridesPolicyRuleId.HasValue;

        public Guid? OldId { get; set; }

        public string OverrideRuleUrl { get; set; }

        public string DeleteRuleUrl { get; set; }

        public string EditRuleUrl { get; set; }

        public string RemoveRuleOverrideUrl { get; set; }

        public string InheritedScopeUrl { get; set; }

        public string OverriddenScopeUrl { get; set; }
    }
}
