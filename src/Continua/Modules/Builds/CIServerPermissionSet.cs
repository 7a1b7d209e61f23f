/*
 * Declares the administration permissions for the CI server; ManageCIServer includes
 * ManageCIAgents and, through wildcard patterns, every Configurations and Builds permission, while
 * managing server-side scripts stays separate.
 */
using Continua.Membership;

namespace Continua.Modules.Builds
{
    public class CIServerPermissionSet : PermissionSet
    {
        [PermissionInfo("Manage CI Server", Includes = "Administration.ManageCIAgents,Configurations.*,Builds.*", Order = 1)]
        public const string ManageCIServer = "Administration.ManageCIServer";
        [PermissionInfo("Manage CI Agents", Order = 2)]
        public const string ManageCIAgents = "Administration.ManageCIAgents";
        [PermissionInfo("Manage Server-Side Scripts", Order = 3)]
        public const string ManageServerSideScripts = "Administration.ManageServerSideScripts";

        public override string Category => "Administration";
    }
}
