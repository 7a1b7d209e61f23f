/*
 * Derives an agent's combined status flags from its last activity time, authorization, property,
 * fault, version, server-access and licensing state. CollectStatusFlags starts from an empty flag
 * set and ORs in one flag for each condition it checks. StripVersionSuffix normalises the reported
 * version before it is parsed and compared against a fixed minimum and the server's product
 * version.
 */
using System;
using Continua.Modules.Builds.Common.Agents;
using Continua.Shared;

namespace Continua.Modules.Builds.Agents
{
    public static class AgentHelper
    {
        private const string VersionSuffix = " (new)";

        /// <summary>
        /// Strip the " (new)" suffix from agent version strings sent during update.
        /// </summary>
        public static string StripVersionSuffix(string version)
        {
            if (string.IsNullOrEmpty(version))
                return version;

            if (version.EndsWith(VersionSuffix, StringComparison.OrdinalIgnoreCase))
                return version.Substring(0, version.Length - VersionSuffix.Length);

            return version;
        }

        public static AgentStatus CollectStatusFlags(IAgentStatusInfo agent)
        {
            AgentStatus status = 0;

            var currentTime = DateTime.UtcNow;
            var difference = currentTime.Subtract(agent.LastActive).TotalSeconds;
            // More than 100 seconds since LastActive gives Offline; exactly 100 seconds still
            // counts as Online.
            status |= difference > 100 ? AgentStatus.Offline : AgentStatus.Online;

            status |= agent.IsAuthorized ? AgentStatus.Authorized : AgentStatus.Unauthorized;
            
            if (agent.PropertiesCollected) status |= AgentStatus.PropertiesCollected;
            
            if (agent.FaultsCount > 0) status |= AgentStatus.Faulted;
            
            if (Version.TryParse(StripVersionSuffix(agent.Version) ?? "0.0.0.0", out Version ver))
            {
                var minAgentVersion = new Version("1.9.2.1703");
                // An agent older than both the minimum and the product version gets Incompatible
                // and VersionDifferent together.
                if (ver < minAgentVersion) status |= AgentStatus.Incompatible;

                //Check for future agent - upgrade server if required.
                if (ver > Constants.ProductVersion) status |= AgentStatus.Incompatible;

                //Check for outdated agent - upgrade agent if required.
                if (ver < Constants.ProductVersion) status |= AgentStatus.VersionDifferent;
            }
            
            // NoAccessToServer is set only when neither UNC nor SSH access is available.
            if (!agent.UNCAvailable && !agent.SSHAvailable)
                status |= AgentStatus.NoAccessToServer;

            if (agent.Licensed)
                status |= AgentStatus.Licensed;

            return status;
        }
    }
}
