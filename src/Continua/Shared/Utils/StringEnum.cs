using System;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Reads the <see cref="StringValueAttribute" /> text of enum members.
    /// </summary>
    public static class StringEnum
    {
        /// <summary>
        /// The member's StringValue, or its name when it has none.
        /// </summary>
        public static string GetStringValue(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            var attributes = field == null ? null : (StringValueAttribute[])field.GetCustomAttributes(typeof(StringValueAttribute), false);
            return attributes != null && attributes.Length > 0 ? attributes[0].Value : value.ToString();
        }
    }
}
