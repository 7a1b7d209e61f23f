/*
 * File conflict choices numbered one to three; zero names no member.
 */
namespace Continua.Modules.Builds.Stepping.Actions {
    public enum FileConflictAction {
        None = 1,
        Overwrite = 2,
        Ignore = 3
    }
}
