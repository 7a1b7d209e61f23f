using Ixdarel.Membership;
using Ixdarel.Modules.Builds;
using Ixdarel.Shared.Extensibility;

namespace Ixdarel.Modules.Builds
{
    public static class BuildsPermissionSetRegistration
    {
        /// <summary>
        /// Registers all three permission sets so that the wildcard includes in
        /// CIServerPermissionSet resolve against registered sets.
        /// </summary>
        public static void Register()
        {
            TypeRegistry<PermissionSet>.Register<CIServerPermissionSet>();
            TypeRegistry<PermissionSet>.Register<ConfigurationsPermissionSet>();
            TypeRegistry<PermissionSet>.Register<BuildsPermissionSet>();
        }
    }
}
