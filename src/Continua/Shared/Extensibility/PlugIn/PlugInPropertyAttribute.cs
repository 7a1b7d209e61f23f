using System;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Used to identify a property on a plugin, so that the plugin manager can better discover and create
    /// instances of it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public sealed class PlugInPropertyAttribute : Attribute
    {
        /// <summary>
        /// Used to identify important information about a plugin property.
        /// </summary>
        /// <param name="category">The category that the plugin falls into.</param>
        public PlugInPropertyAttribute(string category)
        {
            // Defaults for any property that sets nothing else: a text control, no group, and a
            // maximum length of 1024.
            Type = PlugInPropertyType.Text;
            Category = category;
            // An empty Group, not null, means the property belongs to no named group.
            Group = string.Empty;
            MaxLength = 1024;
        }

        /// <summary>
        /// Used to identify important information about a plugin property.
        /// </summary>
        /// <param name="category">The category that the plugin falls into.</param>
        /// <param name="name">The name of the plugin.</param>
        public PlugInPropertyAttribute(string category, string name) : this(category)
        {
            // When Name is left null, PlugInPropertyDescription falls back to the property's own
            // name.
            Name = name;
        }

        /// <summary>
        /// Used to identify important information about a plugin property.
        /// </summary>
        /// <param name="category">The category that the plugin falls into.</param>
        /// <param name="name">The name of the plugin.</param>
        /// <param name="group">The group that the property belongs to in the UI.</param>
        public PlugInPropertyAttribute(string category, string name, string group) : this(category, name)
        {
            // Group is the only one of these constructor values that can be changed afterwards,
            // because it has a public setter.
            Group = group;
        }


        /// <summary>
        /// Gets the category that the plugin falls into.
        /// </summary>
        public string Category { get; private set; }

        /// <summary>
        /// Gets the name of the plugin.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the description of the plugin.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Gets or sets the placeholder text for property.
        /// </summary>
        public string PlaceHolderText { get; set; }

        /// <summary>
        /// Gets or sets the default value for this property.
        /// </summary>
        public string Default { get; set; }

        /// <summary>
        /// Gets or sets the group that the property belongs to in the UI.
        /// </summary>
        public string Group { get; set; }

        /// <summary>
        /// Gets or sets the order that the property should appear in the UI.
        /// </summary>
        public int Order { get; set; }

        /// <summary>
        /// Gets or sets the size of the property in the UI.
        /// </summary>
        public int Size { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the property is able to be expanded in the UI.
        /// </summary>
        public bool Expandable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the property contain patterns that can be replaced in the UI.
        /// </summary>
        public bool Patternable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the leve of protectiosn from display in the UI.
        /// </summary>
        public string Protected { get; set; }

        /// <summary>
        /// The validation method to perform for this plugin property.
        /// </summary>
        public PluginValidationType Validation { get; set; }

        /// <summary>
        /// Indicates that the field is required.
        /// </summary>
        public bool IsRequired { get; set; }

        /// <summary>
        /// The maximum length for text based property types.
        /// </summary>
        public int MaxLength { get; set; }
    
        /// <summary>
        /// The control type that should be used when displaying the property in the UI.
        /// </summary>
        public PlugInPropertyType Type { get; set; }

        /// <summary>
        /// The type that provides a list of possible options for this property.
        /// </summary>
        public Type ValueOptionsGetterType { get; set; }

        /// <summary>
        /// The regular expression that should be used on this property to verify the value is allowed.
        /// </summary>
        public string CustomValidationRegex { get; set; }

        /// <summary>
        /// A description of what the regular expression is to validate so that the user gets a meaningful error message.
        /// </summary>
        public string CustomValidationMessage { get; set; }

        /// <summary>
        /// Whether or not this property is to be the distinguishing characteristic of the plug-in.
        /// </summary>
        public bool IsIdentifying { get; set; }

        /// <summary>
        /// The name of the field this field is dependent on (for visibility). E.g. - OutputBody is dependent on OutputFormat!=Off
        /// </summary>
        public string DependencyFieldName { get; set; }

        /// <summary>
        /// The value of that dependency field that causes this field to be visible. E.g. OutputBody is dependent on OutputFormat!=Off
        /// </summary>
        public Object DependencyValue { get; set; }

        /// <summary>
        /// Copied into PlugInPropertyDescription.HoverInformation for the UI.
        /// </summary>
        public string HoverInformation { get; set; }

        /// <summary>
        /// Copied into PlugInPropertyDescription.FullWidth for the UI.
        /// </summary>
        public bool FullWidth { get; set; }
    }
}
