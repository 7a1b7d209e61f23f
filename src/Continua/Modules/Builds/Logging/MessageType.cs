namespace Continua.Modules.Builds.Logging
{
    /// <summary>
    /// The Type column of a build log's Message rows, as SQLiteLogWriterSession.AppendMessages writes it:
    /// a plain message, a message group's start or a message group's end.
    /// </summary>
    public enum MessageType
    {
        Simple = 0,
        Informational = 1,
        Error = 2
    }
}
