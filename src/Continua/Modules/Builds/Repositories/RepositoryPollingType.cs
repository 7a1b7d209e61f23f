/*
 * Lists repository polling types. Auto, being 0, is the value an unset field of this type holds.
 */
namespace Continua.Modules.Builds.Repositories
{
    public enum RepositoryPollingType
    {
        Auto,
        Once,
        Manual,
        Interval
    }
}
