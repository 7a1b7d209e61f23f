using System;
using System.Collections.Generic;
using Continua.Modules.Builds.Common.Agents;
using Continua.Shared.Expressions;
using Continua.SharedResources;

namespace Continua.Modules.Builds.Agents
{
    /// <summary>
    /// An agent registered with the server: where it is, what it can do and the conditions
    /// stages must meet to run on it.
    /// </summary>
    public class RegisteredAgent : IAgentStatusInfo, IAgentInfo
    {
        public RegisteredAgent()
        {
            Faults = new List<AgentFault>();
            CachedRepositories = new List<CachedRepository>();
            Conditions = new List<Expression>();
            SharedResources = new List<SharedResource>();
        }

        public virtual Guid Id { get; set; }
        public virtual string Address { get; set; }
        public virtual string Hostname { get; set; }
        public virtual int Port { get; set; }
        public virtual string Version { get; set; }
        public virtual DateTime LastActive { get; set; }
        public virtual bool SSHAvailable { get; set; }
        public virtual bool UNCAvailable { get; set; }
        public virtual bool ForceSSH { get; set; }
        public virtual bool ConditionsEnabled { get; set; }
        public virtual bool PropertiesCollected { get; set; }
        public virtual int ConcurrentStageLimit { get; set; }
        public virtual Authorization Authorization { get; set; }
        public virtual IList<AgentFault> Faults { get; set; }
        public virtual IList<CachedRepository> CachedRepositories { get; set; }
        public virtual IList<Expression> Conditions { get; set; }
        public virtual bool Archived { get; set; }

        /// <summary>
        /// Not stored: whether the agent holds a licence, set when licences are allocated.
        /// </summary>
        public virtual bool Licensed { get; set; }

        /// <summary>
        /// Not stored: whether the agent can take a stage now.
        /// </summary>
        public virtual bool AvailableForStage { get; set; }

        /// <summary>
        /// Not stored: the agent-scoped shared resources, filled in by the agent manager.
        /// </summary>
        public virtual IList<SharedResource> SharedResources { get; set; }

        public virtual bool IsAuthorized => Authorization != null;
        public virtual int FaultsCount => Faults.Count;
        public virtual AgentStatus Status => AgentHelper.CollectStatusFlags(this);
    }
}
