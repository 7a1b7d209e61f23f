/*
 * Five output levels from Quiet at zero to Diagnostic at four.
 */
namespace Continua.Modules.Builds.Stepping.Actions {
    public enum Verbosity {
        Quiet,
        Minimal,
        Normal,
        Detailed,
        Diagnostic
    }
}
