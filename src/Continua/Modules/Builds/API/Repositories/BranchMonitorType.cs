/*
 * Lists three ways of choosing which repository branches are monitored.
 */
namespace Continua.Modules.Builds.API.Repositories {
    public enum BranchMonitorType {
        SingleBranch,
        AllBranches,
        ByPattern
    }
}
