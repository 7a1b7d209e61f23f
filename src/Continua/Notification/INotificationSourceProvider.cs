using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Notification
{
    /// <summary>
    /// A kind of notification source (the system, a project, a configuration) that users can
    /// subscribe to.
    /// </summary>
    public interface INotificationSourceProvider
    {
        string Name { get; }

        IList<EntityDTO> GetSources(ISession context);

        bool IdMatchesSource(Guid triggeringId, Guid sourceId, int sourceType);
    }
}
