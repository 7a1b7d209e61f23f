using System;

namespace Continua.Notification
{
    /// <summary>
    /// A user's subscription to notifications from one source.
    /// </summary>
    public class Subscription
    {
        public virtual Guid Id { get; set; }

        /// <summary>
        /// The id of the subscribed entity (system, project or configuration).
        /// </summary>
        public virtual Guid SourceId { get; set; }

        /// <summary>
        /// The source provider's type code for the entity.
        /// </summary>
        public virtual int SourceType { get; set; }
    }
}
