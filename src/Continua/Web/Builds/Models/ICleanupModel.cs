/*
 * Contract for cleanup-policy models: it holds a build cleanup policy, the configuration or
 * project it belongs to, and read-only flags saying which scope the policy has.
 */
using Continua.Common.Services.DataTransferObjects;
using Continua.Modules.Builds.Common.Services.DataTransferObjects;

namespace Continua.Web.Builds.Models
{
    public interface ICleanupModel
    {
        BuildCleanupPolicyDTO CleanupPolicy { get; set; }

        bool IsConfigurationPolicy { get; }

        bool IsGlobalPolicy { get; }

        bool IsProjectPolicy { get; }

        ConfigurationDTO Configuration { get; set; }

        ProjectDTO Project { get; set; }
    }
}
