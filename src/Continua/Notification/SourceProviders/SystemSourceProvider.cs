using System;
using System.Collections.Generic;
using Continua.Common.Services.DataTransferObjects;

namespace Continua.Notification.SourceProviders
{
    /// <summary>
    /// The server itself as a notification source (cleanups and other system events).
    /// </summary>
    public class SystemSourceProvider : INotificationSourceProvider
    {
        private const int SystemSourceType = 1;

        public string Name => "System";

        public IList<EntityDTO> GetSources(ISession context)
        {
            return new List<EntityDTO> { new EntityDTO { Id = Guid.Empty, Name = Name } };
        }

        /// <summary>
        /// Every system event matches a system subscription.
        /// </summary>
        public bool IdMatchesSource(Guid triggeringId, Guid sourceId, int sourceType)
        {
            return sourceType == SystemSourceType;
        }
    }
}
