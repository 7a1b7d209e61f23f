using System;
using Continua.Common.Expressions;

namespace Continua.Properties
{
    /// <summary>
    /// A property (of an agent or the server): a typed value under a namespace and name, entered
    /// by a user or collected by a property collector.
    /// </summary>
    public abstract class Property
    {
        public virtual Guid Id { get; set; }
        public virtual string Namespace { get; set; }
        public virtual string Name { get; set; }
        public virtual string Value { get; set; }

        /// <summary>
        /// "namespace.name" in lower case, the key PropertyDTO gives a property.
        /// </summary>
        public virtual string Key => (Namespace + "." + Name).ToLower();

        /// <summary>
        /// The value the collector found (or the default), kept when a user overrides Value.
        /// </summary>
        public virtual string DefaultOrCollectedValue { get; set; }

        public virtual bool IsUserCreated { get; set; }
        public virtual bool ReadOnly { get; set; }
        public virtual ElementType ElementType { get; set; }
        public virtual string Description { get; set; }

        /// <summary>
        /// The property collector that collected the property; null for a user's own.
        /// </summary>
        public virtual Guid? CollectorId { get; set; }
    }
}
