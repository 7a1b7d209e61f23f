/*
 * A Variable that also records whether it belongs to a project.
 */
using Continua.Shared.Variables;

namespace Continua.Modules.Builds.Agents
{
    public class StageRequirementVariable:Variable
    {
        public bool IsProjectVariable { get; set; }

    }
}
