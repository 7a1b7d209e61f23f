namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// Marks a configured build event handler, which runs one BuildEventHandlerPlugIn.
    /// </summary>
    public interface IBuildEventHandler
    {
    }
}
