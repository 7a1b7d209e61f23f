namespace Continua.Modules.Builds.Actions
{
    /// <summary>
    /// What the Stop action stops, and whether it is recorded as a success or a failure.
    /// </summary>
    public enum StopActionTargetAndResult
    {
        StageAsSuccess,
        StageAsFailure,
        BuildAsSuccess,
        BuildAsFailure,
        StageAndBuildAsFailure
    }
}
