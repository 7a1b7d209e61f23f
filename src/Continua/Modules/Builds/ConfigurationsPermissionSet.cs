/*
 * Declares the permission keys for configurations and, through PermissionInfo attributes, their
 * display names, sort order and the other permissions each one includes.
 */
using Continua.Membership;

namespace Continua.Modules.Builds
{
    public class ConfigurationsPermissionSet : PermissionSet
    {
        public override string Category => "Configurations";
        
        /// <summary>
        /// Includes is a comma-separated list built from the constants, so Administrator's list
        /// reads
        /// Configurations.Edit,Configurations.Create,Configurations.Delete,Configurations.View,Builds.*.
        /// </summary>
        [PermissionInfo("Configuration Administrator", Includes = Edit + "," + Create + "," + Delete + ",Configurations.View,Builds.*", Order = 1)]
        public const string Administrator = "Configurations.Administrator";

        [PermissionInfo("View Configuration", Includes = "Projects.View", Order = 2)]
        public const string View = "Configurations.View";

        [PermissionInfo("Edit Configuration", Includes = "Configurations.View,Builds.*", Order = 3)]
        public const string Edit = "Configurations.Edit";

        [PermissionInfo("Create Configuration", Order = 4)]
        public const string Create = "Configurations.Create";

        [PermissionInfo("Delete Configuration", Includes = View + "," + Edit, Order = 5)]
        public const string Delete = "Configurations.Delete";
    }
}
