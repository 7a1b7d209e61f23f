namespace Continua.Web.Helpers.Security
{
    /// <summary>
    /// Permission names the pages check.
    /// </summary>
    public static class SecurityUtils
    {
        public const string AtomicResource_ViewDeliveryResources = "AtomicResources.ViewDeliveryResources";

        public const string Build_SkipConditions = "Builds.SkipConditions";
    }
}
