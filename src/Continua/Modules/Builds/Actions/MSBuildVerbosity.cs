namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// MSBuild logging verbosity; the lower-cased name is the value of /verbosity.
    /// </summary>
    public enum MSBuildVerbosity
    {
        Quiet,
        Minimal,
        Normal,
        Detailed,
        Diagnostic
    }
}
