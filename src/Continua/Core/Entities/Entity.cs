using System;
using System.Collections.Generic;
using Continua.Core.EntityInterfaces;

namespace Continua.Core.Entities
{
    /// <summary>
    /// Base of the persisted entities with a Guid identifier and an archived flag.
    /// </summary>
    public abstract class Entity<T> : IEntity where T : Entity<T>
    {
        public virtual Guid Id { get; set; }

        public virtual bool Archived { get; set; }

        /// <summary>
        /// Two instances with the same Id are the same entity, as when one row is read twice; an
        /// entity not yet saved (empty Id) equals only itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is T other && (ReferenceEquals(this, other) || Id != Guid.Empty && Id == other.Id);
        }

        public override int GetHashCode()
        {
            return Id == Guid.Empty ? base.GetHashCode() : Id.GetHashCode();
        }

        /// <summary>
        /// Every change is published unless an entity says otherwise.
        /// </summary>
        public virtual bool CanSendChangeMessage(Dictionary<string, object> propertyMap)
        {
            return true;
        }

        public virtual bool IsTypeChange(Dictionary<string, object> propertyMap)
        {
            return false;
        }
    }
}
