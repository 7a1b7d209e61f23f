namespace Continua.Migrations
{
    /// <summary>
    /// The kind of a status message that MigrationRunner.Execute hands to its caller.
    /// </summary>
    public enum MessageType
    {
        Information,
        Warning,
        Error
    }
}
