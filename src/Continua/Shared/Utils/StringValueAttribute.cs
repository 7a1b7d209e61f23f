using System;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// An attribute to hold an string value that can be applied to things like enums.
    /// </summary>
    public sealed class StringValueAttribute : Attribute
    {
        /// <summary>
        /// Stored as given, so a null value is accepted and Value then returns null.
        /// </summary>
        private readonly string _value;

        /// <summary>
        /// Initializes a new instance of the <see cref="StringValueAttribute" /> class.
        /// </summary>
        /// <param name="value">The string value.</param>
        public StringValueAttribute(string value)
        {
            _value = value;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public string Value { get { return _value; } }
    }
}
