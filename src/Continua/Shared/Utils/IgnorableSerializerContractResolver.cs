/*
 * Keeps, per type, a set of property names and, as Json.NET builds each property, turns off
 * writing of those declared on that type or on types derived from it. Ignore should be called
 * before a type is first serialised, since built contracts are cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// A JSON contract resolver that leaves out the named properties of a type and of the types
    /// derived from it.
    /// </summary>
    public class IgnorableSerializerContractResolver : DefaultContractResolver
    {
        private readonly Dictionary<Type, HashSet<string>> _ignores = new Dictionary<Type, HashSet<string>>();

        public void Ignore(Type type, params string[] propertyNames)
        {
            if (!_ignores.TryGetValue(type, out var names))
            {
                _ignores[type] = names = new HashSet<string>();
            }
            // Repeated calls for one type add to its set; duplicate names are dropped.
            names.UnionWith(propertyNames);
        }

        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            // Names match the JSON property name, case-sensitively.
            if (_ignores.Any(x => x.Key.IsAssignableFrom(property.DeclaringType) && x.Value.Contains(property.PropertyName)))
            {
                // Only writing is turned off; the property can still be read when deserialising.
                property.ShouldSerialize = _ => false;
            }
            return property;
        }
    }
}
