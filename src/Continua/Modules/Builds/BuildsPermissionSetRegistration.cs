/*
 * Register adds the CI server, configurations and builds permission set types to the shared
 * PermissionSet type registry, in that order.
 */
using Continua.Membership;
using Continua.Modules.Builds;
using Continua.Shared.Extensibility;

namespace Continua.Modules.Builds
{
    public static class BuildsPermissionSetRegistration
    {
        public static void Register()
        {
            TypeRegistry<PermissionSet>.Register<CIServerPermissionSet>();
            TypeRegistry<PermissionSet>.Register<ConfigurationsPermissionSet>();
            TypeRegistry<PermissionSet>.Register<BuildsPermissionSet>();
        }
    }
}
