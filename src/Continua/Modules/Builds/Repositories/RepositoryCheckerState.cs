/*
 * Lists repository checker states. Idle, being 0, is the value an unset field of this type holds.
 */
namespace Continua.Modules.Builds.Repositories
{
    public enum RepositoryCheckerState
    {
        Idle,
        Busy,
        Persisting,
        ResolvingError,
        Resetting
    }
}
