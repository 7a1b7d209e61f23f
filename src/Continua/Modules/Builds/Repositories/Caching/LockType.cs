namespace Continua.Modules.Builds.Repositories.Caching
{
    /// <summary>
    /// The lock RepositoryCache.WithLock takes on a cache folder.
    /// </summary>
    public enum LockType
    {
        Read,
        Write,
        UpgradeableRead
    }
}
