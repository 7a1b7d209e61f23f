/*
 * Answers which cleanup level applies from which of Project and Configuration are set; a set
 * Configuration always means a configuration policy, whether or not Project is also set.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The cleanup page of a project.
    /// </summary>
    public class ProjectCleanupModel : ICleanupModel
    {
        public BuildCleanupPolicyDTO CleanupPolicy { get; set; }

        public bool IsConfigurationPolicy => Configuration != null;

        public bool IsGlobalPolicy => Project == null && Configuration == null;

        public bool IsProjectPolicy => Project != null && Configuration == null;

        public ConfigurationDTO Configuration { get; set; }

        public ProjectDTO Project { get; set; }
    }
}
