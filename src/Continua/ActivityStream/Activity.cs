using System;

namespace Continua.ActivityStream
{
    /// <summary>
    /// An entry of the activity stream: what was done to an entity, by whom and when.
    /// </summary>
    public class Activity
    {
        public virtual Guid Id { get; set; }
        public virtual Guid EntityId { get; set; }
        public virtual Guid? ParentEntityId { get; set; }
        public virtual DateTime Date { get; set; }
        public virtual string Action { get; set; }
        public virtual string Message { get; set; }
        public virtual Guid? UserId { get; set; }

        /// <summary>
        /// The project the entity belongs to, for the project's own stream.
        /// </summary>
        public virtual Guid? ProjectId { get; set; }
    }
}
