using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    /// <summary>
    /// The cleanup page of a configuration, or with neither configuration nor project the global
    /// one.
    /// </summary>
    public class ConfigurationCleanupModel : ICleanupModel
    {
        public BuildCleanupPolicyDTO CleanupPolicy { get; set; }

        public bool IsConfigurationPolicy => Configuration != null;

        public bool IsGlobalPolicy => Project == null && Configuration == null;

        public bool IsProjectPolicy => Project != null && Configuration == null;

        public ConfigurationDTO Configuration { get; set; }

        public ProjectDTO Project { get; set; }
    }
}
