using System;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Provides an instance of a valid value options getter type.
    /// </summary>
    public class PlugInPropertyValueOptionsGetterFactory
    {
        #region Public Methods

        /// <summary>
        /// Gets a new instance of the supply <see cref="IPlugInPropertyValueOptionsGetter"/> type.
        /// </summary>
        /// <param name="valueOptionsGetterType">The target Type for the new instance.</param>
        /// <returns>An instance of the specified target type.</returns>
        public virtual IPlugInPropertyValueOptionsGetter GetInstance( Type valueOptionsGetterType )
        {
            // The type needs a public parameterless constructor. If it does not implement
            // IPlugInPropertyValueOptionsGetter, the cast throws InvalidCastException. A new
            // instance is made on every call.
            return (IPlugInPropertyValueOptionsGetter)Activator.CreateInstance( valueOptionsGetterType );
        }

        #endregion
    }
}
