namespace Continua.Modules.Builds.Enums
{
    /// <summary>
    /// When a cleanup policy cleans the agent workspace; migration 32 stores it in
    /// builds_expirationpolicy.whentocleanupagentworkspace.
    /// </summary>
    public enum CleanupAgentWorkspaceWhen
    {
        Never = 0,
        AfterBuild = 1
    }
}
