using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Containts the data for an entire plugin
    /// </summary>
    [DataContract]
    public class PlugInDescription
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInDescription"/> class.
        /// </summary>
        public PlugInDescription()
        {
            // The lists start out empty rather than null, so a description built this way can be
            // added to at once.
            GroupOrder = new List<PlugInGroupOrder>();
            Properties = new List<PlugInPropertyDescription>();
        }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInDescription"/> class.
        /// </summary>
        /// <param name="typeName">Type name.</param>
        /// <param name="category">The category that the plugin falls into in the UI.</param>
        /// <param name="name">The name of the plugin.</param>
        /// <param name="description">The description of the plugin.</param>
        /// <param name="groupOrder">A list of the displayed groups of properties in the UI, with their order in the UI.</param>
        /// <param name="properties">An enumeration of the properties on the plugin.</param>
        /// <param name="helpUrl">The url for help with this plugin.</param>
        public PlugInDescription(string typeName, string category, string name, string description, IList<PlugInGroupOrder> groupOrder, IList<PlugInPropertyDescription> properties, string helpUrl)
        {
            // The members are stored as given, and nothing checks them for null.
            TypeName = typeName;
            Category = category;
            Name = name;
            Description = description;
            // The lists are kept by reference and not copied, so later changes to them by the
            // caller show up here.
            GroupOrder = groupOrder;
            HelpUrl = helpUrl;
            // Properties has a private setter, so only a constructor or the serializer can replace
            // the whole list, though its items can still be changed.
            Properties = properties;
        }

        /// <summary>
        /// Gets the type name of the plugin.
        /// </summary>
        [DataMember(Order = 1)]
        public string TypeName { get; private set; }

        /// <summary>
        /// Gets the category that the plugin falls into in the UI.
        /// </summary>
        [DataMember(Order = 2)]
        public string Category { get; private set; }

        /// <summary>
        /// Gets the name of the plugin.
        /// </summary>
        [DataMember(Order = 3)]
        public string Name { get; private set; }

        /// <summary>
        /// Gets the description of the plugin.
        /// </summary>
        [DataMember(Order = 4)]
        public string Description { get; private set; }

        /// <summary>
        /// Gets or sets the name of the default instance.
        /// </summary>
        [DataMember(Order = 5)]
        public string DefaultInstanceName { get; set; }

        /// <summary>
        /// Gets or sets the order in which to display the plugin in the UI.
        /// </summary>
        [DataMember(Order = 6)]
        public int Order { get; set; }

        /// <summary>
        /// Gets or sets the tag.
        /// </summary>
        /// <value>The tag.</value>
        [DataMember( Order = 7 )]
        public int Tag { get; set; }

        /// <summary>
        /// Gets the group order for the plugin.
        /// </summary>
        [DataMember(Order = 8)]
        public IList<PlugInGroupOrder> GroupOrder { get; set; }

        /// <summary>
        /// Gets the list of properties on the plugin.
        /// </summary>
        [DataMember(Order = 9)]
        public IList<PlugInPropertyDescription> Properties { get; private set; }

        /// <summary>
        /// Gets or sets the help URL.
        /// </summary>
        [DataMember( Order = 10 )]
        public string HelpUrl { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            // Formats as "Name: TypeName", for example "Copy Files: Plugins.CopyFiles".
            return string.Format( CultureInfo.CurrentCulture, "{0}: {1}", Name, TypeName );
        }
    }
}
