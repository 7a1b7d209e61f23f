using System;

namespace Continua.Modules.Builds.Common.Agents
{
    /// <summary>
    /// Defines an agent status.
    /// </summary>
    [Flags]
    public enum AgentStatus
    {
        /// <summary>
        /// The agent is online.
        /// </summary>
        Online = 0b00000000000000000000000000000001,
        /// <summary>
        /// The agent is offline.
        /// </summary>
        Offline = 0b00000000000000000000000000000010,
        /// <summary>
        /// The agent is authorized.
        /// </summary>
        Authorized = 0b00000000000000000000000000000100,
        /// <summary>
        /// The agent is unauthorized.
        /// </summary>
        Unauthorized = 0b00000000000000000000000000001000,
        /// <summary>
        /// The agent is faulted.
        /// </summary>
        Faulted = 0b00000000000000000000000000010000,
        /// <summary>
        /// The agent version is different.
        /// </summary>
        VersionDifferent = 0b00000000000000000000000000100000,
        /// <summary>
        /// One bit per flag, so a status combines several flags, for example Online | Authorized.
        /// </summary>
        Incompatible = 0b00000000000000000000000001000000,
        /// <summary>
        /// The agent cannot reach the server.
        /// </summary>
        NoAccessToServer = 0b00000000000000000000000010000000,
        /// <summary>
        /// The agent holds a licence.
        /// </summary>
        Licensed = 0b00000000000000000000000100000000,
        /// <summary>
        /// Agent properties have been collected.
        /// </summary>
        PropertiesCollected = 0b00000000000000000000001000000000,
        Local = 0b00000000000000000000010000000000
    }
}
