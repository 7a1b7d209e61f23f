using System.Collections.Generic;

namespace Continua.Modules.Builds.API.EventHandlers
{
    /// <summary>
    /// A build event handler plug-in whose events are chosen from a list.
    /// </summary>
    public interface ISelectableBuildEventHandlerPlugIn
    {
        IEnumerable<IBuildEventType> GetSelectableEvents(string filter = null);
    }
}
