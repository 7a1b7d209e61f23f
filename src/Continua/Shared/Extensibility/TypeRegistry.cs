/*
 * Keeps, for each type argument T, a list of registered plug-in types and a map from old type
 * names to current type names; because the class is static and generic, each closed
 * TypeRegistry<T> has its own pair. A duplicate registration keeps one entry, the first substitute
 * for an old name wins, and GetTypes and TypeSubstitutes return the live collections.
 */
using System;
using System.Collections.Generic;

using Continua.Shared.Logging;

namespace Continua.Shared.Extensibility
{
    [Serializable]
    public static class TypeRegistry<T>
    {
        private static readonly List<Type> _types = new List<Type>();
        private static readonly Dictionary<string, string> _substitutes = new Dictionary<string, string>();

        /// <summary>
        /// The compiler enforces that TPlugIn derives from T, so only public visibility is checked
        /// at run time, after the debug message is written.
        /// </summary>
        public static void Register<TPlugIn>()
            where TPlugIn : T
        {
            Log.Write.Debug("PlugIn", "Registering concrete type '{0}' as a '{1}'.", typeof(TPlugIn).Name, typeof(T).Name);
            var type = typeof(TPlugIn);
            if (!type.IsPublic)
            {
                throw new ArgumentException("Plugin types must be public.");
            }
            if (!_types.Contains(type))
            {
                _types.Add(type);
            }
        }

        public static void RegisterPluginType(Type plugInType)
        {
            var type = typeof(T);
            // A Type argument gets no compile-time constraint, so assignability to T is checked
            // first, and a type outside T's hierarchy throws.
            if (!type.IsAssignableFrom(plugInType))
            {
                throw new ArgumentException($"Plugin types must be descend from {type.Name}");
            }
            if (!plugInType.IsPublic)
            {
                throw new ArgumentException("Plugin types must be public.");
            }
            if (!_types.Contains(plugInType))
            {
                _types.Add(plugInType);
            }
        }

        public static void RegisterTypeSubstitute<TPlugIn>(string oldTypeName)
            where TPlugIn : T
        {
            if (!_substitutes.ContainsKey(oldTypeName))
            {
                // Only the short Name is stored, without a namespace, so substitutes map to plain
                // class names.
                _substitutes.Add(oldTypeName, typeof(TPlugIn).Name);
            }
        }

        public static void RegisterTypeSubstitute(Type pluginType, string oldTypeName)
        {
            if (!_substitutes.ContainsKey(oldTypeName))
            {
                _substitutes.Add(oldTypeName, pluginType.Name);
            }
        }

        public static Dictionary<string, string> TypeSubstitutes => _substitutes;

        public static IEnumerable<Type> GetTypes()
        {
            return _types;
        }
    }
}
