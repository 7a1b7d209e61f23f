using System;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Attribute that can be applied to plugin properties which will set the Protected option
    /// to a value that will keep the user from seeing the field normally.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
    public class PrivateFieldAttribute : Attribute
    {
    }
}
