/*
 * Four NAnt output levels; Quiet is zero and the unset default.
 */
namespace Continua.Modules.Builds.Actions {
    public enum NAntVerbosity {
        Quiet,
        Normal,
        Verbose,
        Debug
    }
}
