namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// Which build of an installed test runner console is run.
    /// </summary>
    public enum InstallationPlatform
    {
        Default,
        X86,
        x64
    }
}
