/*
 * Repository change actions without data-contract attributes; Unknown is zero and the default.
 */
namespace Continua.Modules.Builds.Enums
{
    public enum RepositoryAction
    {
        Unknown,
        Added,
        Deleted,
        Modified,
        Moved,
        Replaced
    }
}
