using System.Collections.Generic;

using Continua.Shared.PropertyCollectors.DTO;

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// Read-only view of the agent state that build actions need: the current property list and the
    /// workspace root path.
    /// </summary>
    public interface IAgentBuildHelper
    {
        /// <summary>
        /// Gets the agent properties.
        /// </summary>
        /// <value>
        /// The agent properties.
        /// </value>
        IList<PropertyDTO> AgentProperties { get; }


        /// <summary>
        /// Gets the path to the workspace.
        /// </summary>
        /// <value>
        /// The workspace path.
        /// </value>
        string WorkspacePath { get; }
    }
}
