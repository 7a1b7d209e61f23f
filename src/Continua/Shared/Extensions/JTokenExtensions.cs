using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Continua.Shared.Extensions
{
    public static class JTokenExtensions
    {
        /// <summary>
        /// The token's properties by name; a plain value is given as its .NET value, an object or
        /// array as its token.
        /// </summary>
        public static Dictionary<string, object> ToPropertyDictionary(this JToken token)
        {
            var properties = new Dictionary<string, object>();
            foreach (var property in token.Children<JProperty>())
            {
                properties[property.Name] = property.Value is JValue value ? value.Value : property.Value;
            }
            return properties;
        }
    }
}
