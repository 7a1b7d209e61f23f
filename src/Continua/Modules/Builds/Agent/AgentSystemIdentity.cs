using System.Security.Principal;

namespace Continua.Modules.Builds.Agent
{
    /// <summary>
    /// This is an Identity for the agent, sets the IdentityName to 'System'
    /// </summary>
    internal class AgentSystemIdentity : IIdentity
    {
        /// <summary>
        /// A fixed identity that is always authenticated, named "System", used for agent-to-server
        /// calls.
        /// </summary>
        public virtual string AuthenticationType => "Continua";
        public virtual bool IsAuthenticated => true;
        public virtual string Name => "System";
    }
}
