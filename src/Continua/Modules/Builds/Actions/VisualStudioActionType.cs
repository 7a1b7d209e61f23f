namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// The devenv switch: /build, /clean, /deploy or /rebuild.
    /// </summary>
    public enum VisualStudioActionType
    {
        Build,
        Clean,
        Deploy,
        Rebuild
    }
}
