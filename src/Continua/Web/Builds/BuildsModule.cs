namespace Continua.Web.Builds
{
    /// <summary>
    /// The builds module of the web site.
    /// </summary>
    public static class BuildsModule
    {
        public const string ModuleTypeID = "Continua.Web.Builds";
    }
}
