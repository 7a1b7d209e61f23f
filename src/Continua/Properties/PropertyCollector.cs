using System;
using Continua.API.PlugIns;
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
        /// The plug-in as the server first stored it, which a revert brings back; null for a
        /// collector a user made.
        /// </summary>
        public virtual PropertyCollectorPlugIn DefaultPlugIn { get; set; }

        /// <summary>
        /// The plug-in as stored (XML).
        /// </summary>
        public virtual string PlugInString
        {
            get => Serialize(PlugIn);
            set => PlugIn = Deserialize(value);
        }

        public virtual string DefaultPlugInString
        {
            get => Serialize(DefaultPlugIn);
            set => DefaultPlugIn = Deserialize(value);
        }

        /// <summary>
        /// Whether the plug-in differs from the one the server stored.
        /// </summary>
        public virtual bool IsOverridden => DefaultPlugIn != null && PlugInString != DefaultPlugInString;

        /// <summary>
        /// The descriptor of the properties the collector provides, under its namespace.
        /// </summary>
        public virtual IHierarchicalDescriptor GetDescriptor()
        {
            return PlugIn.GetDescriptor(Namespace);
        }

        private static string Serialize(PropertyCollectorPlugIn plugIn)
        {
            return plugIn == null ? null : PluginXMLSerializer<PropertyCollectorPlugIn>.Serialize(plugIn);
        }

        private static PropertyCollectorPlugIn Deserialize(string value)
        {
            return string.IsNullOrEmpty(value) ? null : PluginXMLSerializer<PropertyCollectorPlugIn>.Deserialize(value);
        }
    }
}
