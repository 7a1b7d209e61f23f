namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// Marks a repository plug-in whose changesets list the files they change.
    /// </summary>
    public interface IFileAwareRepositoryPlugIn
    {
    }
}
