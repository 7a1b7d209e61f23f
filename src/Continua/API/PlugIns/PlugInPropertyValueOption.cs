using System.Runtime.Serialization;

namespace Continua.API.PlugIns
{
  /// <summary>
  /// A value option (potential valid value) for a configuration property.
  /// </summary>
  [DataContract]
  public class PlugInPropertyValueOption
  {    
    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public PlugInPropertyValueOption()
    { }

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public PlugInPropertyValueOption(string id, string displayName) : this(id, displayName, null) { }

    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public PlugInPropertyValueOption(string id, string displayName, string tag)
    {
      // Id is the value stored on the property and DisplayName is the label shown to the user;
      // they may be equal, as in options built only from labels.
      Id = id;
      DisplayName = displayName;
      // Tag may be null; options without a tag carry no category for filtering.
      Tag = tag;
    }

    /// <summary>
    /// Identifier for the value option, i.e. the value to set on the configuration property.
    /// </summary>
    [DataMember(Order = 1)]
    public string Id { get; set; }

    /// <summary>
    /// Displayable name for the value option, e.g. shown in the UI.
    /// </summary>
    [DataMember(Order = 2)]
    public string DisplayName { get; set; }

    /// <summary>
    /// Tag used to categorize the value option. This is very useful if a property wants to filter the list of
    /// options its receives from <see cref="IPlugInPropertyValueOptionsGetter"/>.
    /// </summary>
    [DataMember(Order = 3)]
    public string Tag { get; set; }
  }
}
