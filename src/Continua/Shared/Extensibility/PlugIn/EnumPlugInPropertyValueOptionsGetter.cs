using System;
using System.Collections.Generic;
using System.Linq;


namespace Continua.Shared.Extensibility.PlugIn
{
    /// <summary>
    /// Generates value options from a property's enumeration type.
    /// </summary>
    public partial class EnumPlugInPropertyValueOptionsGetter : IPlugInPropertyValueOptionsGetter
    {
        #region Implementation of IPlugInPropertyValueOptionsGetter

        /// <summary>
        /// Gets the list of value options from an enumeration type.
        /// </summary>
        /// <param name="targetType">The type of the enumeration.</param>
        /// <param name="pluginType">Optional type of the plugin class.</param>
        /// <returns>An enumeration of all possible options for the enum type.</returns>
        public virtual IEnumerable<PlugInPropertyValueOption> GetValueOptions( Type targetType, Type pluginType = null )
        {
            // Array properties offer the same options as a single value of their element type.
            Type enumType = targetType;

            if (enumType.IsArray)
            {
                enumType = enumType.GetElementType();
            }

            // Any type that is not an enum, or an array of one, gets an empty list rather than
            // null.
            if ( enumType.IsEnum )
            {
                // Each option's Id is the enum member name, so a stored value is the name and not
                // the number. ToArray builds the list once, so reflection does not run again each
                // time it is enumerated.
                return Enum.GetNames( enumType ).Select( x => new PlugInPropertyValueOption( x, GetDisplayName( enumType, x ) ) ).ToArray();
            }

            return new PlugInPropertyValueOption[ 0 ];
        }

        #endregion
    }
}
