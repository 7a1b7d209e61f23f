namespace Continua.Modules.Builds.Repositories.FileSystemRepository
{
    /// <summary>
    /// The synchronising step during which a file system error occurred.
    /// </summary>
    public enum FileSystemAction
    {
        CopyingNewFile,
        CopyingUpdatedFile,
        DeletingFile,
        CreatingDirectory,
        DeletingDirectory
    }
}
