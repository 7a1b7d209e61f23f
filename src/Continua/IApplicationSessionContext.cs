namespace Continua
{
    /// <summary>
    /// The session context that plug-in helpers and stepping contexts are handed; a server session
    /// is one.
    /// </summary>
    public interface IApplicationSessionContext
    {
    }
}
