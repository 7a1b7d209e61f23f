/*
 * TFS branch monitoring choices; SingleBranch is zero and the unset default.
 */
namespace Continua.Modules.Builds.Repositories {
    public enum TFSBranchMonitorType {
        SingleBranch,
        AllBranches,
        ByPattern,
        IgnoreBranches
    }
}
