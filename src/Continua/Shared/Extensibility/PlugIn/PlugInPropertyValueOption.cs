using System.Runtime.Serialization;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Represents a possible value for a plugin property
    /// </summary>
    [DataContract]
    public class PlugInPropertyValueOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInPropertyValueOption"/> class.
        /// </summary>
        public PlugInPropertyValueOption()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInPropertyValueOption"/> class.
        /// </summary>
        /// <param name="id">The unique identifier for the property value.</param>
        /// <param name="displayName">The value to display in the UI.</param>
        public PlugInPropertyValueOption(string id, string displayName) : this( id, displayName, null )
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInPropertyValueOption"/> class.
        /// </summary>
        /// <param name="id">The unique identifier for the property value.</param>
        /// <param name="displayName">The value to display in the UI.</param>
        /// <param name="tag">The additional value for the property.</param>
        public PlugInPropertyValueOption( string id, string displayName, string tag )
        {
            // Id is the stored value and DisplayName is only the label shown. Tag is an optional
            // extra value that conditional value rules compare against when their UseTag is set.
            Id = id;
            DisplayName = displayName;
            Tag = tag;
        }

        /// <summary>
        /// Gets or sets the unique identifier for the property value.
        /// </summary>
        [DataMember(Order = 1)]
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets the value for display in the UI.
        /// </summary>
        [DataMember(Order = 2)]
        public string DisplayName { get; set; }

        /// <summary>
        /// Gets or sets any additional information for this value.
        /// </summary>
        [DataMember(Order = 3)]
        public string Tag { get; set; }
    }
}
