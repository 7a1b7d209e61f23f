/*
 * OpenCover log levels numbered from Off at one to All at eight, so zero names no member.
 */
namespace Continua.Modules.Builds.Actions {
    public enum OpenCoverVerbosity {
        Off = 1,
        Fatal,
        Error,
        Warn,
        Info,
        Debug,
        Verbose,
        All
    }
}
