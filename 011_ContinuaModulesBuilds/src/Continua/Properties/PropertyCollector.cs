using System;
using Continua.Shared.PropertyCollectors;
using Continua.Shared.Descriptors;
using Continua.Shared.PropertyCollectors.PlugIns;

namespace Continua.Properties
{
    /// <summary>
    /// A property collector: a plug-in that collects agent or server properties under a namespace.
    /// </summary>
    public class PropertyCollector
    {
        protected PropertyCollector()
        {
        }

        public PropertyCollector(Guid id, string @namespace, string description, PropertyCollectorPlugIn plugIn)
        {
            Id = id;
            Namespace = @namespace;
            Description = description;
            PlugIn = plugIn;
        }

        public PropertyCollector(Guid id, string @namespace, string description, PropertyCollectorPlugIn plugIn, PropertyCollectorRunOn runOn)
            : this(id, @namespace, description, plugIn)
        {
            RunOn = runOn;
        }

        public virtual Guid Id { get; set; }
        public virtual string Namespace { get; set; }
        public virtual string Description { get; set; }
        public virtual PropertyCollectorPlugIn PlugIn { get; set; }
        public virtual PropertyCollectorRunOn RunOn { get; set; }
        public virtual bool UserCreated { get; set; }

        /// <summary>
        /// The descriptor of the properties the collector provides, under its namespace.
        /// </summary>
        public virtual IHierarchicalDescriptor GetDescriptor()
        {
            return PlugIn.GetDescriptor(Namespace);
        }
    }
}
