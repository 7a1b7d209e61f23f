namespace Continua.Modules.Builds.Enums
{
    /// <summary>
    /// The summary state stored in builds_build.summarystate by the migrations of versions 27 to
    /// 34. Historical and ArchivedHistory hold the values that BuildSummaryState now names
    /// Finished and Discarded.
    /// </summary>
    public enum SummaryState
    {
        Historical = 2,
        ArchivedHistory = 3,
        Archived = 4
    }
}
