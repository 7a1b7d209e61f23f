/*
 * ReportGenerator verbosity levels; Verbose is zero, so an unset field means Verbose.
 */
namespace Continua.Modules.Builds.Actions {
    public enum ReportGeneratorVerbosity {
        Verbose,
        Info,
        Error
    }
}
