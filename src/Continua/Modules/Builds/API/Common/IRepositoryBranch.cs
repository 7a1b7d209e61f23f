/*
 * Mutable branch record holding an int id, a path, a display name and two state flags.
 */
namespace Continua.Modules.Builds.API.Common
{
    public interface IRepositoryBranch
    {
        int Id { get; set; }
        string Path { get; set; }
        string DisplayName { get; set; }
        bool IsDeletedOrClosed { get; set; }
        bool IsActive { get; set; }
    }
}
