namespace Continua.Modules.Builds.Security
{
    /// <summary>
    /// A permission of a securable resource, by its key (the permission name).
    /// </summary>
    public class SecurableResourcePermission
    {
        public SecurableResourcePermission(string key)
        {
            Key = key;
        }

        public string Key { get; }
    }

    /// <summary>
    /// The build permissions the dashboards check on a configuration.
    /// </summary>
    public static class BuildSecurableResourcePermissions
    {
        public static readonly SecurableResourcePermission BuildsStart = new SecurableResourcePermission(BuildsPermissionSet.Start);
        public static readonly SecurableResourcePermission BuildsStop = new SecurableResourcePermission(BuildsPermissionSet.Stop);
        public static readonly SecurableResourcePermission BuildsPromoteStage = new SecurableResourcePermission(BuildsPermissionSet.PromoteStage);
        public static readonly SecurableResourcePermission BuildsSkipConditions = new SecurableResourcePermission(BuildsPermissionSet.SkipConditions);
    }

    /// <summary>
    /// The configuration permissions the dashboards check on a configuration.
    /// </summary>
    public static class ConfigurationSecurableResourcePermissions
    {
        public static readonly SecurableResourcePermission ConfigurationsView = new SecurableResourcePermission(ConfigurationsPermissionSet.View);
        public static readonly SecurableResourcePermission ConfigurationsEdit = new SecurableResourcePermission(ConfigurationsPermissionSet.Edit);
    }
}
