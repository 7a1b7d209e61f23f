namespace Continua.Modules.Builds.Common.Agents
{
    /// <summary>
    /// Defines an agent's ability to satisfy a configuration.
    /// </summary>
    public enum AgentCompatibility
    {
        /// <summary>
        /// The agent is compatible with the configuration.
        /// </summary>
        Compatible,
        /// <summary>
        /// The agent is not compatible with the configuration.
        /// </summary>
        Incompatible,
        /// <summary>
        /// The agent is compatible with the configuration, but has dynamic condition properties that may change which could cause the agent to become incompatible.
        /// </summary>
        CompatibleButDynamic,

        /// <summary>
        /// The agent is compatible with the configuration, but has dynamic condition properties that may change which could cause the agent to become incompatible. Also, the incompatibility can only be determined by evaluating the conditions on the agent, which hasn't been done.
        /// </summary>
        IncompatibleButDynamic
    }
}
