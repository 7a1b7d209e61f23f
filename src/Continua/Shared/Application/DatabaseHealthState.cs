namespace Continua.Shared.Application
{
    /// <summary>
    /// Whether the database can be reached; background work pauses while it cannot.
    /// </summary>
    public static class DatabaseHealthState
    {
        public static bool IsAvailable { get; set; } = true;
    }
}
