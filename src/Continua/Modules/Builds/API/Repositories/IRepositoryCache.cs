namespace Continua.Modules.Builds.API.Repositories
{
    /// <summary>
    /// The server's working copy of a repository, as a repository plug-in sees it.
    /// </summary>
    public interface IRepositoryCache
    {
        string Folder { get; set; }

        bool RevisionExists();

        void CreateFolderIfMissing();

        void CreateDummyFileForEmptyChangeset();

        void Clean(bool workingFolderOnly = true);
    }
}
