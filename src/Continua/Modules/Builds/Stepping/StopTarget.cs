/*
 * Scope that Stop halts; Stage is zero and the unset default.
 */
namespace Continua.Modules.Builds.Stepping {
    public enum StopTarget {
        Stage,
        Build
    }
}
