namespace Continua.Modules.Builds.Stepping.Actions {
    /// <summary>
    /// Commit status values that can be sent to GitHub.
    /// </summary>
    public enum GitHubStatus {
        Pending,
        Success,
        Error,
        Failure
    }
}
