/*
 * Severity of a repository log message: information, warning or error.
 */
namespace Continua.Modules.Builds.Common {
    public enum RepositoryLogMessageType {
        Information,
        Warning,
        Error
    }
}
