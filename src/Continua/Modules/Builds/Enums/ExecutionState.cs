namespace Continua.Modules.Builds.Enums
{
    /// <summary>
    /// Build states as migration 33 reads them from builds_build.state, which holds BuildState
    /// values.
    /// </summary>
    public enum ExecutionState
    {
        BuildStarted = 3,
        Completed = 13,
        Error = 15
    }
}
