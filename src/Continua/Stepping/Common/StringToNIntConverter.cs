using System;
using Newtonsoft.Json;

namespace Continua.Stepping.Common
{
    /// <summary>
    /// Nullable variant of StringToIntConverter: wherever that one yields 0 for a missing or bad
    /// value, this one yields null.
    /// </summary>
    public class StringToNIntConverter : JsonConverter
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
            // Matches int? only, so plain int properties keep using the other converter.
            return objectType == typeof(int?);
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
            // JSON null stays null, so absence remains distinguishable from zero.
            if (reader.TokenType == JsonToken.Null)
                return null;

            if (reader.TokenType == JsonToken.Integer)
            {
                try
                {
                    // Integers outside the int range throw here and are caught below.
                    return Convert.ToInt32(reader.Value);
                }
                catch
                {
                    // An out-of-range integer becomes null, not 0.
                    return null;
                }

            }

            if (reader.TokenType == JsonToken.String)
            {
                // An empty string is treated the same as a null token.
                if (string.IsNullOrEmpty((string)reader.Value))
                    return null;

                // A numeric string such as "42" is accepted; non-numeric text throws below.
                if (int.TryParse((string)reader.Value, out int result))
                    return result;

                throw new JsonReaderException($"Expected integer, got {reader.Value}");
            }
            // Floats, booleans and structured tokens are rejected.
            throw new JsonReaderException($"Unexcepted token {reader.TokenType}");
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
            // Null is written as a JSON null and other values as numbers.
            writer.WriteValue(value);
        }
    }
}
