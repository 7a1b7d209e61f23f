using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Contains the data for a single property on a plugin
    /// </summary>
    [DataContract]
    public class PlugInPropertyDescription
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInPropertyDescription"/> class.
        /// </summary>
        public PlugInPropertyDescription()
        {
            // Starts all three lists empty rather than null, so the serializer and callers can add
            // items straight away.
            ValueOptions = new List<PlugInPropertyValueOption>();
            VisibilityRules = new List<VisibilityRule>();
            ConditionalValueRules = new List<ConditionalValueRule>();          
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInPropertyDescription"/> class using the specified attribute definition, group
        /// definition, and value options.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="attribute">The attribute to use when assigning the members of this instance.</param>
        /// <param name="group">The group the property belongs to in the UI.</param>
        /// <param name="valueOptions">The set of possible value options for this property.</param>
        public PlugInPropertyDescription( string propertyName, PlugInPropertyAttribute attribute, string group, IList<PlugInPropertyValueOption> valueOptions)
        {
            // Copies the display settings from the attribute. DependencyFieldName, DependencyValue
            // and ValueOptionsGetterType are not copied, and any visibility or conditional value
            // rules are added to the empty lists afterwards.
            PropertyName = propertyName;
            Category = attribute.Category;
            // With no Name on the attribute, the property's own name is shown in its place.
            Name = attribute.Name ?? propertyName;
            Description = attribute.Description;
            PlaceHolderText = attribute.PlaceHolderText;
            Default = attribute.Default;
            Type = attribute.Type;
            Order = attribute.Order;
            Size = attribute.Size;
            // The group comes from the caller and not from attribute.Group, so the caller decides
            // which group the property goes in.
            Group = group;
            // The options list is kept by reference and not copied.
            ValueOptions = valueOptions;
            Expandable = attribute.Expandable;
            Patternable = attribute.Patternable;
            Protected = attribute.Protected;
            Validation = attribute.Validation;
            CustomValidationRegex = attribute.CustomValidationRegex;
            CustomValidationMessage = attribute.CustomValidationMessage;
            IsRequired = attribute.IsRequired;
            MaxLength = attribute.MaxLength;
            HoverInformation = attribute.HoverInformation;
            VisibilityRules = new List<VisibilityRule>();
            ConditionalValueRules = new List<ConditionalValueRule>();
            IsIdentifying = attribute.IsIdentifying;
            FullWidth = attribute.FullWidth;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="PlugInPropertyDescription"/> class.
        /// </summary>
        /// <param name="propertyName">The name of the property.</param>
        /// <param name="category">The category that the property falls into in the UI.</param>
        /// <param name="name">The name of the property.</param>
        /// <param name="description">The description of the property.</param>
        /// <param name="default">The default value for the property.</param>
        /// <param name="type">The type of UI control to use to display the property.</param>
        /// <param name="order">The order to display the property in the UI.</param>
        /// <param name="group">The group the property belongs to in the UI.</param>
        /// <param name="expandable">Indicates whether the property is able to be expanded in the UI.</param>
        /// <param name="placeholder">The place holder value.</param>
        /// <param name="protected">Indicates whether the property is protected from display in the UI.</param>
        /// <param name="valueOptions">The possible values for this property.</param>
        /// <param name="size">The control length.</param>
        /// <param name="pluginValidationType">The type of validation to use when validating the property.</param>
        public PlugInPropertyDescription(string propertyName, string category, string name, string description, string @default, PlugInPropertyType type, int order, string group, bool expandable, string placeholder, string @protected, IList<PlugInPropertyValueOption> valueOptions, int size, PluginValidationType pluginValidationType)
        {
            // This constructor has no way to set Patternable, IsRequired, MaxLength, the custom
            // validation members, HoverInformation, IsIdentifying or FullWidth. They keep their
            // defaults, so MaxLength is 0 here and not the attribute's 1024.
            PropertyName = propertyName;
            Category = category;
            Name = name;
            Description = description;
            PlaceHolderText = placeholder;
            Default = @default;
            Type = type;
            Order = order;
            Size = size;
            Group = group;
            ValueOptions = valueOptions;
            Expandable = expandable;
            Protected = @protected;
            Validation = pluginValidationType;
            // Only these two lists are created. ValueOptions keeps whatever the caller passed,
            // including null.
            VisibilityRules = new List<VisibilityRule>();
            ConditionalValueRules = new List<ConditionalValueRule>();
        }


        /// <summary>
        /// Gets the name for the property.
        /// </summary>
        [DataMember(Order = 1)]
        public string PropertyName { get; private set; }

        /// <summary>
        /// Gets the category the property falls into in the UI.
        /// </summary>
        [DataMember(Order = 2)]
        public string Category { get; private set; }

        /// <summary>
        /// Gets the name of the property.
        /// </summary>
        [DataMember(Order = 3)]
        public string Name { get; private set; }

        /// <summary>
        /// Gets the description of the property.
        /// </summary>
        [DataMember(Order = 4)]
        public string Description { get; private set; }

        /// <summary>
        /// Gets the place holder text for the property in the UI.
        /// </summary>
        [DataMember(Order = 5)]
        public string PlaceHolderText { get; private set; }

        /// <summary>
        /// Gets the default value for the property.
        /// </summary>
        [DataMember(Order = 6)]
        public string Default { get; private set; }

        /// <summary>
        /// Gets the order that the property should appear in the UI.
        /// </summary>
        [DataMember( Order = 7 )]
        public int Order { get; private set; }

        /// <summary>
        /// Gets the size of the property control in the UI.
        /// </summary>
        [DataMember( Order = 8 )]
        public int Size { get; private set; }

        /// <summary>
        /// Gets the group the property belongs to in the UI.
        /// </summary>
        [DataMember(Order = 9)]
        public string Group { get; private set; }

        /// <summary>
        /// Gets the type of validation to use when validating the property.
        /// </summary>
        [DataMember(Order = 10)]
        public PluginValidationType Validation { get; set; }

        /// <summary>
        /// Gets the control type that should be used when displaying the property in the UI.
        /// </summary>
        [DataMember(Order = 11)]
        public PlugInPropertyType Type { get; private set; }

        /// <summary>
        /// The regular expression that should be used on this property to verify the value is allowed.
        /// </summary>
        [DataMember(Order = 12)]
        public string CustomValidationRegex { get; set; }

        /// <summary>
        /// A description of what the regular expression is to validate so that the user gets a meaningful error message.
        /// </summary>
        [DataMember(Order = 13)]
        public string CustomValidationMessage { get; set; }

        /// <summary>
        /// Gets the possible values for this property.
        /// </summary>
        [DataMember(Order = 14)]
        public IList<PlugInPropertyValueOption> ValueOptions { get; set; }

        /// <summary>
        /// Gets or sets the visibility rules for this property.
        /// </summary>
        [DataMember(Order = 15)]
        public IList<VisibilityRule> VisibilityRules { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property can be expanded in the UI.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Order = 16 )]
        public bool Expandable { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the property contains patters can be replaced in the UI.
        /// </summary>
        [DataMember( EmitDefaultValue = false, Order = 17 )]
        public bool Patternable { get; set; }

        /// <summary>
        /// Gets or sets the protection level when displaying the property in the UI.
        /// </summary>
        [DataMember(EmitDefaultValue = false, Order = 18)]
        public string Protected { get; set; }

        /// <summary>
        /// Indicates whether the property is required.
        /// </summary>
        [DataMember(Order = 19)]
        public bool IsRequired { get; set; }

        /// <summary>
        /// The maximum length for text based properties. Not relevant for validated properties (because they are Int32) but
        /// is relevant for String, Encrypted, and LabelConstant.
        /// </summary>
        [DataMember(Order = 20)]
        public int MaxLength { get; set; }

        /// <summary>
        /// Gets the hover information for the property.
        /// </summary>
        [DataMember(Order = 21)]
        public string HoverInformation { get; set; }

        /// <summary>
        /// The rules for setting the 'Value' of an instance property based on some of the other properties.
        /// </summary>
        [DataMember(Order = 22)]
        public IList<ConditionalValueRule> ConditionalValueRules { get; set; }

        /// <summary>
        /// A boolean value indicating whether the field is to be treated as the distinguishing characteristic of this plug-in. For example,
        /// the host 'wraps' the plug-in with some of its general settings. That is an external view of the plug-in, but when displayed alone
        /// it doesn't have much meaning. On the other hand, a file writer has a configured 'file path' so that people know what it is doing.
        /// This is the field that would be marked as IsIdentifying, so that it can be shown in the tree view when the plugin is wrapped.
        /// </summary>
        [DataMember(Order = 23)]
        public bool IsIdentifying { get; set; }

        /// <summary>
        /// Copied from PlugInPropertyAttribute.FullWidth.
        /// </summary>
        [DataMember(Order = 24)]
        public bool FullWidth { get; set; }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </returns>
        public override string ToString()
        {
            // Formats as "Name: PropertyName", for example "Output Path: OutputPath".
            return string.Format( CultureInfo.CurrentCulture, "{0}: {1}", Name, PropertyName );
        }
    }
}
