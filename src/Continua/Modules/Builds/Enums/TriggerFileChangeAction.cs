/*
 * Same names as RepositoryAction in another order, so casting between them by value mismatches.
 */
namespace Continua.Modules.Builds.Enums
{
    public enum TriggerFileChangeAction
    {
        Added,
        Deleted,
        Modified,
        Moved,
        Unknown,
        Replaced
    }
}
