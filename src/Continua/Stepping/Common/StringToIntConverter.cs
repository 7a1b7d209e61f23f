using System;
using Newtonsoft.Json;

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Lets JSON supply an int either as a number or as a numeric string.
    /// </summary>
    public class StringToIntConverter : JsonConverter
    {
        #region Implementation of ReadJson

        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns>
        ///   <c>true</c> if this instance can convert the specified object type; otherwise, <c>false</c>.
        /// </returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(int);
        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="T:Newtonsoft.Json.JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>
        /// The object value.
        /// </returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue,
            JsonSerializer serializer)
        {
            // A JSON null becomes 0, so a missing value cannot be told apart from an explicit
            // zero.
            if (reader.TokenType == JsonToken.Null)
                return 0;

            if (reader.TokenType == JsonToken.Integer)
            {
                try
                {
                    // Convert.ToInt32 throws OverflowException for integers outside the int range.
                    return Convert.ToInt32(reader.Value);
                }
                catch
                {
                    // Out-of-range integers turn into 0 instead of failing the whole
                    // deserialization.
                    return 0;
                }

            }

            if (reader.TokenType == JsonToken.String)
            {
                // An empty string is read as 0, the same as null.
                if (string.IsNullOrEmpty((string)reader.Value))
                    return 0;

                // int.TryParse uses the current culture; a value such as "12a" falls through to
                // the exception below.
                if (int.TryParse((string)reader.Value, out int result))
                    return result;

                throw new JsonReaderException($"Expected integer, got {reader.Value}");
            }
            // Any other token, such as a float, boolean or object, is rejected.
            throw new JsonReaderException($"Unexpected token {reader.TokenType}");
        }
        #endregion

        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="T:Newtonsoft.Json.JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // Writes the int as a JSON number, not as a string.
            writer.WriteValue(value);
        }
    }

}
