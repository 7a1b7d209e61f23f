
/*
 * Extension methods on AgentStatus flags that build a status message and decide whether an agent
 * can be used, reading flags only.
 */
namespace Continua.Modules.Builds.Common.Agents
{
    public static class AgentStatusExtentions
    {
        public static string TitleText( this AgentStatus value )
        {
            string s = "";
            if(value.HasFlag(AgentStatus.NoAccessToServer))
            {
                s = "The agent does not have access to the server via UNC or SSH.\r\n";
            }
            
            // Incompatible wins over VersionDifferent, so at most one version line is added.
            if ( value.HasFlag( AgentStatus.Incompatible ) )
            {
                s += "The agent's version is not compatible with the server.\r\n";
            }
            else if ( value.HasFlag( AgentStatus.VersionDifferent ) )
            {
                s += "Agent and server version mismatch. Check that the server and agent are running the same version of Continua.\r\n";
            }

            // Empty only when no access or version flags are set.
            if ( !string.IsNullOrEmpty( s ) )
            {
                return s;
            }
            return "The agent and server are running the same version.";
        }

        public static bool IsAvailable( this AgentStatus value )
        {
            // Needs Online and Authorized set, and Incompatible and NoAccessToServer clear;
            // VersionDifferent alone still leaves the agent available.
            bool result = value.HasFlag( AgentStatus.Online );
            result = result && value.HasFlag( AgentStatus.Authorized );
            result = result && !value.HasFlag( AgentStatus.Incompatible );
            result = result && !value.HasFlag( AgentStatus.NoAccessToServer );

            return result;
        }
    }
}
