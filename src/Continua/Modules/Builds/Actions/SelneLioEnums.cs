namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// -htmlstyle of the exported log; Custom also passes -stylesheet.
    /// </summary>
    public enum SelneLioExportLogStyle
    {
        Flat,
        Custom
    }

    /// <summary>
    /// -htmltheme of the exported log.
    /// </summary>
    public enum SelneLioExportLogTheme
    {
        Light,
        Dark
    }

    /// <summary>
    /// Where SelneLio writes its log; Default follows the agent property SelneLio.Options.UseTempLog.
    /// </summary>
    public enum SelneLioLogFileLocation
    {
        Default,
        TemporaryFolder,
        WorkingFolder
    }
}
