namespace Continua.Web.Builds
{
    /// <summary>
    /// Keys of the builds module's pages.
    /// </summary>
    public static class BuildsPageConstants
    {
        public static class PageKeys
        {
            public const string ViewLog = "ViewLog";
        }
    }
}
