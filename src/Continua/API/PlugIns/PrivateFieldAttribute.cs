using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// Marks a plug-in property; it takes no arguments and can be used only once per property.
    /// </summary>
    [AttributeUsage( AttributeTargets.Property, AllowMultiple = false )]
    public sealed class PrivateFieldAttribute : Attribute
    {
        public PrivateFieldAttribute()
        {
               
        }
    }

    /// <summary>
    /// Designate applicable plug in property types to a property
    /// </summary>
    public sealed class ValidElementTypes : Attribute
    {
        private readonly List<string> _items;

        /// <summary>
        /// Default Constructor
        /// </summary>
        public ValidElementTypes()
        {
            _items = new List<string>();
        }

        private ValidElementTypes( string[] values )
        {
            _items = values.ToList();
        }

        /// <summary>
        /// Indicate a single value property
        /// </summary>
        /// <param name="value1">the 1st value</param>
        public ValidElementTypes( string value1 ) : this( new[]
        {
            value1
        } )
        {
        }

        /// <summary>
        /// Indicate a 2 value property
        /// </summary>
        /// <param name="value1">The 1st value</param>
        /// <param name="value2">The 2nd value</param>
        public ValidElementTypes( string value1, string value2 ) : this( new[]
        {
            value1,
            value2
        } )
        {
        }

        /// <summary>
        /// Indicate 3 values for a field
        /// </summary>
        /// <param name="value1">the 1st value</param>
        /// <param name="value2">the 2nd value</param>
        /// <param name="value3">the 3rd value</param>
        public ValidElementTypes( string value1, string value2, string value3 ) : this( new[]
        {
            value1,
            value2,
            value3
        } )
        {
        }

        /// <summary>
        /// Indicate 4 values for a field
        /// </summary>
        /// <param name="value1">The 1st value</param>
        /// <param name="value2">The 2nd Value</param>
        /// <param name="value3">The 3rd value</param>
        /// <param name="value4">The 4th value</param>
        public ValidElementTypes( string value1, string value2, string value3, string value4 ) : this( new[]
        {
            value1,
            value2,
            value3,
            value4
        } )
        {
        }
        /// <summary>
        /// the collection of items
        /// </summary>
        public List<string> Items
        {
            get
            {
                return _items;
            }
        }
    }
}
