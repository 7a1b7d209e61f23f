using System;

namespace Continua.API.PlugIns
{
  /// <summary>
  /// Attribute used to designate a string property of a plug-in class as a configuration property.
  /// The configuration property is then exposed through <see cref="PlugIn.PropertyDescriptions"/>
  /// and can be edited by the user.    
  /// </summary>
  [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
  public sealed class PlugInPropertyAttribute : Attribute
  {
    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="category">The category of this property. Typically, this should match the plug-in's name.</param>
    public PlugInPropertyAttribute(string category)
    {
      // Text is the default editor type, so a property declared with only a category becomes a
      // plain text field unless Type is set in the attribute usage.
      Type = PlugInPropertyType.Text;
      // Category is stored exactly as passed; null or empty is not rejected here and flows
      // unchanged into any description built from this attribute.
      Category = category;
      // Group starts as an empty string rather than null, so properties that never set a group
      // share one common empty group.
      Group = string.Empty;
      // Every property gets a maximum length of 1024 characters unless the attribute sets
      // MaxLength explicitly; the description constructor built from an attribute copies this
      // value as it is.
      MaxLength = 1024;
      // Visibility rules are combined with And by default, so every rule must hold for the
      // property to be shown unless the evaluation type is changed.
      VisibilityRuleEvaluationType = PlugInPropertyRuleEvaluationType.And;
    }

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="category">The category of this property. Typically, this should match the plug-in's name.</param>
    /// <param name="name">The name for this property.</param>
    public PlugInPropertyAttribute(string category, string name)
      : this(category)
    {
      // Name may remain null when the one-argument constructor is used; the description built from
      // this attribute then falls back to the property name for display.
      Name = name;
    }

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    /// <param name="category">The category of this property. Typically, this should match the plug-in's name.</param>
    /// <param name="name">The name for this property.</param>
    /// <param name="group">The group for this property. Properties can be grouped together.</param>
    public PlugInPropertyAttribute(string category, string name, string group)
      : this(category, name)
    {
      // An explicit group passed here replaces the empty-string default set by the category
      // constructor, and may itself be null.
      Group = group;
    }

    /// <summary>
    /// The category of this property. Typically, this should match the plug-in's name.
    /// </summary>
    public string Category { get; private set; }

    /// <summary>
    /// The name for this property.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// A description (tooltip) for this property.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Placeholder text for this property.
    /// </summary>
    public string PlaceHolderText { get; set; }

    /// <summary>
    /// Default value for the property.
    /// </summary>
    public string Default { get; set; }

    /// <summary>
    /// The group for this property. Properties can be grouped together.
    /// </summary>
    public string Group { get; set; }

    /// <summary>
    /// Used to order properties when being displayed. Lower number appears first.
    /// </summary>
    public int Order { get; set; }

    /// <summary>
    /// Used to size the fields.
    /// </summary>
    public int Size { get; set; }

    /// <summary>
    /// Indicates whether the property supports expanding the value.
    /// </summary>
    public bool Expandable { get; set; }

    /// <summary>
    /// Indicates whether the property supports a lookup table of patterns.
    /// </summary>
    public bool Patternable { get; set; }

    /// <summary>
    /// Indicates whether or not the property should be protected (encrypted when saved).
    /// </summary>
    public string Protected { get; set; }

    /// <summary>
    /// Indicates the type of validation to perform on this field. Will be compared against the IntegrationResource's Type.
    /// </summary>
    public PluginValidationType Validation { get; set; }

    /// <summary>
    /// Indicates whether this property is required.
    /// </summary>
    public bool IsRequired { get; set; }

    /// <summary>
    /// Gets or sets length of the maximum.
    /// </summary>
    ///
    /// <value> The length of the maximum. </value>
    public int MaxLength { get; set; }

    /// <summary>
    /// The type of property represented by this property attribute.
    /// </summary>
    public PlugInPropertyType Type { get; set; }

    /// <summary>
    /// The type of class used to retrieve options for a select-type (drop down) property.
    /// </summary>
    public Type ValueOptionsGetterType { get; set; }

    /// <summary>
    /// A comma-separated list of tags to filter the value options by.
    /// </summary>
    public string ValueOptionsGetterTagFilter { get; set; }

    /// <summary>
    /// A comma-separated list of display names to exclude options by. (Should only be used to filter Web Service Groups.)
    /// </summary>
    public string ValueOptionsGetterExcludeDisplayNames { get; set; }

    /// <summary>
    /// The label to use for the blank selection, instead of the default value.
    /// </summary>
    public string ValueOptionsGetterBlankSelectionText { get; set; }

    /// <summary>
    /// A regex for the value to be validated against.
    /// </summary>
    public string CustomValidationRegex { get; set; }

    /// <summary>
    /// The message to show the user when validation fails.
    /// </summary>
    public string CustomValidationMessage { get; set; }

    /// <summary>
    /// Identifies this as one of the Id-setting fields, it is used for populating the
    /// Integration.IntegrationId field
    /// </summary>
    public bool IsIdentifying { get; set; }

    /// <summary>
    /// Identifies this as the URL-setting field, it is used for populating the
    /// Integration.Url field.
    /// </summary>
    public bool IsIdentifyingUrl { get; set; }

    /// <summary>
    /// If true, adding a pattern will use a default "reset" option (i.e. a new pattern with "RESET" as
    /// its body will be added). This is mainly just used
    /// for UI purposes, so it will show a button to use this default option to clear the field's current value
    /// and make it use the default one in code.
    /// </summary>
    public bool RequiresReset { get; set; }

    /// <summary>
    /// This is deprecated. Use <see cref="VisibilityRule"/> instead.
    /// </summary>
    public string DependencyFieldName { get; set; }

    /// <summary>
    /// This is deprecated. Use <see cref="VisibilityRule"/> instead.
    /// </summary>
    public object DependencyValue { get; set; }

    /// <summary>
    /// Display a hover over message
    /// </summary>
    public string HoverInformation { get; set; }

    /// <summary>
    /// Makes the input fill the page if true
    /// </summary>
    public bool FullWidth { get; set; }

    /// <summary>
    /// Uses files specs vs text input file picker
    /// </summary>
    public bool UseFileSpecs { get; set; }

    /// <summary>
    /// What file specs to use for file type
    /// </summary>
    public string FileSpecs { get; set; }

    /// <summary>
    /// Uses a small input box
    /// </summary>
    public bool UseSmallInputBox { set; get; }

    /// <summary>
    /// How the visibility rules are evaluated
    /// </summary>
    public PlugInPropertyRuleEvaluationType VisibilityRuleEvaluationType { set; get; }

    /// <summary>
    /// Comma separated permissions that the user must have to see this field
    /// </summary>
    public string PermissionsRequired { set; get; }

    /// <summary>
    /// The target type for the value options getter.
    /// </summary>
    public Type ValueOptionsGetterTargetType { get; set; }

    /// <summary>
    /// When a SingleValueOption is returned, instead of making it a label,
    /// it can instead be in a text box
    /// </summary>
    public bool UseTextBoxForSingleValueOption { set; get; }

    /// <summary>
    /// When a SingleValueOption is returned, instead of using the value option's display CustomName,
    /// use this instead. This is better in the case where an overall name would sound better, rather
    /// Than only showing the first option available.
    /// </summary>
    public string NameForSingleValueOptionTextBox { set; get; }

    /// <summary>
    /// When a SingleValueOption is returned and a text box is shown, optionally make a description
    /// above the text box
    /// </summary>
    public string DescriptionForSingleValueOptionTextBox { set; get; }

    /// <summary>
    /// Gets or sets a value indicating whether the wider label.
    /// </summary>
    ///
    /// <value> true if wider label, false if not. </value>
    public bool WiderLabel { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the user name field.
    /// </summary>
    ///
    /// <value> true if user name field, false if not. </value>
    public bool IsUserNameField { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the before has associated user name field.
    /// </summary>
    ///
    /// <value> true if has associated user name field, false if not. </value>
    public bool HasAssociatedUserNameField { get; set; }

    /// <summary>
    /// Gets or sets the type of the time span units.
    /// </summary>
    ///
    /// <value> The type of the time span units. </value>
    public string TimeSpanUnits { get; set; }

  }
}
