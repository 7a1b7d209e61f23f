/*
 * Attribute that carries a list of element type names given as zero to four string arguments; each
 * public constructor with arguments passes its values as an array to the private constructor,
 * which copies them into a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Continua.Shared.Extensibility.PlugIn
{
    public class ValidElementTypes : Attribute
    {
        private List<string> _items;

        public ValidElementTypes()
        {
            _items = new List<string>();
        }

        private ValidElementTypes(string[] values)
        {
            _items = values.ToList();
        }

        public ValidElementTypes(string value1) : this(new[] { value1 })
        {
        }
        public ValidElementTypes(string value1, string value2)
            : this(new[] { value1, value2 })
        {
        }

        public ValidElementTypes(string value1, string value2, string value3)
            : this(new[] { value1, value2, value3 })
        {
        }

        public ValidElementTypes(string value1, string value2, string value3, string value4)
            : this(new[] { value1, value2, value3, value4 })
        {
        }

        /// <summary>
        /// Returns the held list itself, so changes made through it affect the attribute instance.
        /// </summary>
        public List<string> Items
        {
            get { return _items; }
        }
    }
}
