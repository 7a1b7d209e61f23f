namespace Continua.Modules.Builds.Repositories.PlugIns {
    /// <summary>
    /// How many branches of a repository are watched for new changesets.
    /// </summary>
    public enum BranchMonitorType {
        SingleBranch,
        AllBranches,
        ByPattern
    }
}
