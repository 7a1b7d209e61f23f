namespace Continua.Shared.Utils
{
    /// <summary>
    /// What FileMonitor saw happen to a file between two polls.
    /// </summary>
    public enum FileChangeType
    {
        Created,
        Updated,
        Removed
    }
}
