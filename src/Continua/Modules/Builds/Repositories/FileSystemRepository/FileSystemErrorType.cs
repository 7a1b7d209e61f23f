namespace Continua.Modules.Builds.Repositories.FileSystemRepository
{
    /// <summary>
    /// How bad a file system error met while synchronising is; the worst one decides whether the
    /// changeset fails.
    /// </summary>
    public enum FileSystemErrorType
    {
        Warning,
        Error,
        Fatal
    }
}
