using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Continua.Shared.Utils;

namespace Continua.API.PlugIns
{
  /// <summary>
  /// Describes a configuration property of a plug-in. Contains a <see cref="PropertyName"/>,
  /// which refers to the name of the actual property on the plug-in class to which it
  /// maps, along with various attributes about the property.  
  /// </summary>
  [DataContract]
  public class PlugInPropertyDescription
  {
    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public PlugInPropertyDescription()
    {
      // Every list starts empty rather than null so code that adds rules or options after the
      // parameterless constructor needs no null check; ConditionalDefaultRules is not created here
      // and stays null.
      ValueOptions = new List<PlugInPropertyValueOption>();
      VisibilityRules = new List<VisibilityRule>();
      ConditionalValueRules = new List<ConditionalValueRule>();
      DisabledRules = new List<DisabledRule>();
    }

    /// <summary>
    /// Creates a new instance from <see cref="PlugInPropertyAttribute"/>.
    /// </summary>
    public PlugInPropertyDescription(string propertyName, PlugInPropertyAttribute attribute, string group, IList<PlugInPropertyValueOption> valueOptions)
    {
      // The attribute-based constructor expects a non-null attribute; the property name is the
      // identity that links this description back to the plug-in member.
      PropertyName = propertyName;
      Category = attribute.Category;
      // Without an explicit attribute Name, the display name falls back to the property name, so
      // Name is never null when propertyName is not null.
      Name = attribute.Name ?? propertyName;
      Description = attribute.Description;
      PlaceHolderText = attribute.PlaceHolderText;
      Default = attribute.Default;
      Type = attribute.Type;
      Order = attribute.Order;
      Size = attribute.Size;
      // Group comes from the parameter rather than attribute.Group, so the caller decides the
      // effective group and may replace the one declared on the attribute.
      Group = group;
      // The supplied list is stored by reference, not copied, and may be null; later changes to
      // that list show through this description.
      ValueOptions = valueOptions;
      Expandable = attribute.Expandable;
      Patternable = attribute.Patternable;
      Protected = attribute.Protected;
      Validation = attribute.Validation;
      CustomValidationRegex = attribute.CustomValidationRegex;
      CustomValidationMessage = attribute.CustomValidationMessage;
      IsRequired = attribute.IsRequired;
      // This copies the attribute's MaxLength, which defaults to 1024, whereas the parameter-list
      // constructor defaults MaxLength to 0.
      MaxLength = attribute.MaxLength;
      HoverInformation = attribute.HoverInformation;
      // Rule lists are always created fresh and empty here; the attribute carries no rule data for
      // them, so rules must be added after construction.
      VisibilityRules = new List<VisibilityRule>();
      ConditionalValueRules = new List<ConditionalValueRule>();
      DisabledRules = new List<DisabledRule>();
      IsIdentifying = attribute.IsIdentifying;
      IsIdentifyingUrl = attribute.IsIdentifyingUrl;
      RequiresReset = attribute.RequiresReset;
      FullWidth = attribute.FullWidth;
      UseFileSpecs = attribute.UseFileSpecs;
      FileSpecs = attribute.FileSpecs;
      UseSmallInputBox = attribute.UseSmallInputBox;
      WiderLabel = attribute.WiderLabel;
      VisibilityRuleEvaluationType = attribute.VisibilityRuleEvaluationType;
      PermissionsRequired = attribute.PermissionsRequired;
      UseTextBoxForSingleValueOption = attribute.UseTextBoxForSingleValueOption;
      NameForSingleValueOptionTextBox = attribute.NameForSingleValueOptionTextBox;
      DescriptionForSingleValueOptionTextBox = attribute.DescriptionForSingleValueOptionTextBox;
      IsUserNameField = attribute.IsUserNameField;
      HasAssociatedUserNameField = attribute.HasAssociatedUserNameField;
      // Only the short type name is kept, not the Type itself, so the getter type survives
      // serialization as a string; it stays null when no getter type is set.
      ValueOptionsGetterTypeName = attribute.ValueOptionsGetterType?.Name;
      TimeSpanUnits = attribute.TimeSpanUnits;
    }


    /// <summary>
    /// Creates a new instance.
    /// </summary>
    ///
    /// <param name="propertyName">               Name of the property.</param>
    /// <param name="category">                   The category.</param>
    /// <param name="name">                       The name.</param>
    /// <param name="description">                The description.</param>
    /// <param name="default">                    The default.</param>
    /// <param name="type">                       The type.</param>
    /// <param name="order">                      The order.</param>
    /// <param name="group">                      The group.</param>
    /// <param name="expandable">                 true to expandable.</param>
    /// <param name="placeholder">                The placeholder.</param>
    /// <param name="protected">                  The protected.</param>
    /// <param name="valueOptions">               Options for controlling the value.</param>
    /// <param name="size">                       The size.</param>
    /// <param name="pluginValidationType">       (Optional) type of the plugin validation.</param>
    /// <param name="maxLength">                  (Optional) length of the maximum.</param>
    public PlugInPropertyDescription(string propertyName, string category = "", string name = "", string description = "", string @default = "", PlugInPropertyType type = PlugInPropertyType.Text, int order = 0, string group = "", bool expandable = false, string placeholder = null, string @protected = null, IList<PlugInPropertyValueOption> valueOptions = null, int size = 0, PluginValidationType pluginValidationType = PluginValidationType.None, int maxLength = 0)
    {
      // This constructor sets only the common display and validation fields; every other flag
      // keeps its type default, such as false, null or zero.
      PropertyName = propertyName;
      Category = category;
      // Unlike the attribute-based constructor, an empty name is stored as given with no fallback
      // to propertyName, so a call that omits name displays an empty label.
      Name = name;
      Description = description;
      PlaceHolderText = placeholder;
      Default = @default;
      Type = type;
      Order = order;
      Size = size;
      Group = group;
      // ValueOptions defaults to null here, unlike the parameterless constructor; callers that
      // enumerate it must handle null.
      ValueOptions = valueOptions;
      Expandable = expandable;
      Protected = @protected;
      Validation = pluginValidationType;
      VisibilityRules = new List<VisibilityRule>();
      ConditionalValueRules = new List<ConditionalValueRule>();
      DisabledRules = new List<DisabledRule>();
      // A maxLength of zero is stored as given; how zero is treated as a limit is left to whatever
      // reads this value.
      MaxLength = maxLength;
    }

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public PlugInPropertyDescription(string propertyName, string name, string description, string @default, PlugInPropertyType type, PluginValidationType pluginValidationType, string[] optionListLabels, string[] optionListValues)
      : this(propertyName, name: name, description: description, @default: @default, type: type, pluginValidationType: pluginValidationType)
    {
      // This runs after the chained constructor, so the option list built from the arrays replaces
      // the null ValueOptions set there.
      SetOptionList(optionListLabels, optionListValues);
    }

    /// <summary>
    /// Builds the options from parallel arrays: labels become display names, and values, when
    /// given, become the Ids at the same positions.
    /// </summary>
    private void SetOptionList(string[] optionListLabels, string[] optionListValues)
    {
      // A null label array leaves ValueOptions unchanged, which is null when called from the
      // optional-parameter constructor chain.
      if (optionListLabels == null)
        return;

      // Each label is first used as both Id and display name, so a missing values array makes the
      // option values equal to their labels. ToArray gives a fixed-size list whose items can still
      // be changed.
      ValueOptions = optionListLabels.Select(x => new PlugInPropertyValueOption(x, x)).ToArray();

      // With labels but no values array, each option keeps its label as its Id.
      if (optionListValues == null)
        return;

      // The loop follows the label count, so extra entries in the values array are ignored.
      for (var i = 0; i < ValueOptions.Count; i++)
      {
        // Labels beyond the end of the values array get an empty Id rather than keeping their
        // label; for example, with three labels and two values the third option's Id is "".
        if (optionListValues.Length <= i)
          ValueOptions[i].Id = string.Empty;
        else
          ValueOptions[i].Id = optionListValues[i];
      }
    }

    /// <summary>
    /// The name of the property that is being described, on the <see cref="PlugIn"/> class.
    /// </summary>
    [DataMember(Order = 1)]
    public string PropertyName { get; private set; }

    /// <summary>
    /// The category of the property. Typically this refers to the plug-in's name.
    /// </summary>
    [DataMember(Order = 2)]
    public string Category { get; private set; }

    /// <summary>
    /// The name of the property as presented in the UI. 
    /// </summary>
    [DataMember(Order = 3)]
    public string Name { get; private set; }

    /// <summary>
    /// A longer description of the property. Can be used for a tooltip or the like in the UI.
    /// </summary>
    [DataMember(Order = 4)]
    public string Description { get; set; }

    /// <summary>
    /// Placeholder text for the property's input in the UI.
    /// </summary>
    [DataMember(Order = 5)]
    public string PlaceHolderText { get; private set; }

    /// <summary>
    /// The default value of the property. Used to reset to default value.
    /// </summary>
    [DataMember(Order = 6)]
    public string Default { get; set; }

    /// <summary>
    /// Used to order properties when being presented in the UI.
    /// </summary>
    [DataMember(Order = 7)]
    public int Order { get; private set; }

    /// <summary>
    /// Used to size fields in the UI.
    /// </summary>
    [DataMember(Order = 8)]
    public int Size { get; private set; }

    /// <summary>
    /// Used to group properties together in the UI.
    /// </summary>
    [DataMember(Order = 9)]
    public string Group { get; private set; }

    /// <summary>
    /// Indicates the type of validation to perform on this field. Will be compared against the IntegrationResource's Type.
    /// </summary>
    [DataMember(Order = 10)]
    public PluginValidationType Validation { get; set; }

    /// <summary>
    /// The UI element to use for editing the property.
    /// </summary>
    [DataMember(Order = 11)]
    public PlugInPropertyType Type { get; private set; }

    /// <summary>
    /// A regex for the value to be validated against.
    /// </summary>
    [DataMember(Order = 12)]
    public string CustomValidationRegex { get; set; }

    /// <summary>
    /// The message to show the user when validation fails.
    /// </summary>
    [DataMember(Order = 13)]
    public string CustomValidationMessage { get; set; }

    /// <summary>
    /// Additional valid values for editing the property, presented as options in a selection UI.
    /// </summary>
    [DataMember(Order = 14)]
    public IList<PlugInPropertyValueOption> ValueOptions { get; set; }

    /// <summary>
    /// Zero or more rules that determines whether this property is visible (in the UI) or not.
    /// </summary>
    [DataMember(Order = 15)]
    public IList<VisibilityRule> VisibilityRules { get; set; }

    /// <summary>
    /// Indicates that the property value should be displayed as an expandable text window.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 16)]
    public bool Expandable { get; set; }

    /// <summary>
    /// Indicates whether the property offers a pattern lookup table
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 17)]
    public bool Patternable { get; set; }

    /// <summary>
    /// Indicates that the property value should be encrypted on disk.
    /// </summary>
    [DataMember(EmitDefaultValue = false, Order = 18)]
    public string Protected { get; set; }

    /// <summary>
    /// Indicates that this property is required.
    /// </summary>
    [DataMember(Order = 19)]
    public bool IsRequired { get; set; }

    /// <summary>
    /// The DataMember Order values give the order of elements in the serialized data contract;
    /// renumbering or reusing them changes that order for existing consumers.
    /// </summary>
    [DataMember(Order = 20)]
    public int MaxLength { get; set; }

    /// <summary>
    /// Hover over extra information
    /// </summary>
    [DataMember(Order = 21)]
    public string HoverInformation { get; set; }

    /// <summary>
    /// Gets or sets the conditional value rules.
    /// </summary>
    ///
    /// <value> The conditional value rules. </value>
    [DataMember(Order = 22)]
    public IList<ConditionalValueRule> ConditionalValueRules { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is identifying.
    /// </summary>
    ///
    /// <value> true if this instance is identifying, false if not. </value>
    [DataMember(Order = 23)]
    public bool IsIdentifying { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this property requires a reset option.
    /// </summary>
    ///
    /// <value> true if a reset option is required, false if not. </value>
    [DataMember(Order = 24)]
    public bool RequiresReset { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the full width.
    /// </summary>
    ///
    /// <value> true if full width, false if not. </value>
    [DataMember(Order = 25)]
    public bool FullWidth { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the use file specs.
    /// </summary>
    ///
    /// <value> true if use file specs, false if not. </value>
    [DataMember(Order = 26)]
    public bool UseFileSpecs { get; set; }

    /// <summary>
    /// Gets or sets a list of file specs.
    /// </summary>
    ///
    /// <value> A list of file specs. </value>
    [DataMember(Order = 27)]
    public string FileSpecs { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the use small input box.
    /// </summary>
    ///
    /// <value> true if use small input box, false if not. </value>
    [DataMember(Order = 28)]
    public bool UseSmallInputBox { get; set; }

    /// <summary>
    /// Gets or sets the visibility rule evaluation type.
    /// </summary>
    ///
    /// <value> The visibility rule evaluation type. </value>
    [DataMember(Order = 29)]
    public PlugInPropertyRuleEvaluationType VisibilityRuleEvaluationType { get; set; }

    /// <summary>
    /// Gets or sets the permissions required.
    /// </summary>
    ///
    /// <value> The permissions required. </value>
    [DataMember(Order = 30)]
    public string PermissionsRequired { get; set; }

    /// <summary>
    /// Gets or sets the disabled rules.
    /// </summary>
    ///
    /// <value> The disabled rules. </value>
    [DataMember(Order = 31)]
    public IList<DisabledRule> DisabledRules { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the use text box for single value option.
    /// </summary>
    ///
    /// <value> true if use text box for single value option, false if not. </value>
    [DataMember(Order = 32)]
    public bool UseTextBoxForSingleValueOption { get; set; }

    /// <summary>
    /// Gets or sets the name for single value option text box.
    /// </summary>
    ///
    /// <value> The name for single value option text box. </value>
    [DataMember(Order = 33)]
    public string NameForSingleValueOptionTextBox { get; set; }

    /// <summary>
    /// Gets or sets the description for single value option text box.
    /// </summary>
    ///
    /// <value> The description for single value option text box. </value>
    [DataMember(Order = 34)]
    public string DescriptionForSingleValueOptionTextBox { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the wider label.
    /// </summary>
    ///
    /// <value> true if wider label, false if not. </value>
    [DataMember(Order = 35)]
    public bool WiderLabel { get; set; }

    /// <summary>
    /// Gets or sets the conditional default rules.
    /// </summary>
    ///
    /// <value> The conditional default rules. </value>
    [DataMember(Order = 36)]
    public IList<ConditionalDefaultRule> ConditionalDefaultRules { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the user name field.
    /// </summary>
    ///
    /// <value> true if user name field, false if not. </value>
    [DataMember(Order = 37)]
    public bool IsUserNameField { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the before has associated user name field.
    /// </summary>
    ///
    /// <value> true if has associated user name field, false if not. </value>
    [DataMember(Order = 38)]
    public bool HasAssociatedUserNameField { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether this instance is identifying URL.
    /// </summary>
    ///
    /// <value> true if this instance is identifying URL, false if not. </value>
    [DataMember(Order = 39)]
    public bool IsIdentifyingUrl { get; set; }

    /// <summary>
    /// Gets or sets the type of the value options getter.
    /// </summary>
    ///
    /// <value> The type of the value options getter. </value>
    [DataMember(Order = 40)]
    public string ValueOptionsGetterTypeName { get; set; }

    /// <summary>
    /// Gets or sets the type of the time span units.
    /// </summary>
    ///
    /// <value> The type of the time span units. </value>
    [DataMember(Order = 41)]
    public string TimeSpanUnits { get; set; }

    /// <summary>
    /// Converts this object to a string.
    /// </summary>
    ///
    /// <returns> A string that represents this object. </returns>
    public override string ToString()
    {
      // Name or PropertyName may be null and then appear as empty in the result, for example ":
      // Url" when Name is null and PropertyName is Url.
      return Name + ": " + PropertyName;
    }
  }
}
