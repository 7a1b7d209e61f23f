using System;

namespace Continua.API.PlugIns
{
  /// <summary>
  /// Used to generate instances of <see cref="IPlugInPropertyValueOptionsGetter"/>.
  /// </summary>
  public class PlugInPropertyValueOptionsGetterFactory
  {
    /// <summary>
    /// Creates a new instance.
    /// </summary>
    public PlugInPropertyValueOptionsGetterFactory()
    { }

    /// <summary>
    /// Gets an instance of type <see cref="IPlugInPropertyValueOptionsGetter"/>. The implementation assumes
    /// that the type has a constructor with no parameters.
    /// </summary>
    public virtual IPlugInPropertyValueOptionsGetter GetInstance(Type valueOptionsGetterType)
    {
      // Requires a concrete type with a public parameterless constructor that implements the
      // getter interface. A null type or a missing constructor throws from Activator, and a type
      // without the interface throws InvalidCastException. Each call creates a new instance. The
      // method is virtual so subclasses can replace how instances are created.
      return (IPlugInPropertyValueOptionsGetter)Activator.CreateInstance(valueOptionsGetterType);
    }
  }
}
