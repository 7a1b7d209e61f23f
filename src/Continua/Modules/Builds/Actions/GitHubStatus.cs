/*
 * Four status values; an unset field defaults to Pending, value zero.
 */
namespace Continua.Modules.Builds.Actions {
    public enum GitHubStatus {
        Pending,
        Success,
        Error,
        Failure
    }
}
