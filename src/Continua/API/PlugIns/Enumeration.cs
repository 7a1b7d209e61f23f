using System;
using System.Linq;
using System.Reflection;

namespace Continua.API.PlugIns
{
    /// <summary>
    /// Base of class-based enumerations: a type whose public static fields are its instances, each
    /// with a numeric Value and a DisplayName. Plug-in properties of such a type are stored as the
    /// Value, or as the DisplayName on export.
    /// </summary>
    public abstract class Enumeration
    {
        protected Enumeration(int value, string displayName)
        {
            Value = value;
            DisplayName = displayName;
        }

        public int Value { get; }

        public string DisplayName { get; }

        /// <summary>
        /// The instance of the type with the value, or null.
        /// </summary>
        public static Enumeration FromValueOrDefault(Type type, int value)
        {
            return GetAll(type).FirstOrDefault(x => x.Value == value);
        }

        /// <summary>
        /// The instance of the type with the display name, or null.
        /// </summary>
        public static Enumeration FromDisplayNameOrDefault(Type type, string displayName)
        {
            return GetAll(type).FirstOrDefault(x => x.DisplayName == displayName);
        }

        private static Enumeration[] GetAll(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                       .Select(f => f.GetValue(null))
                       .OfType<Enumeration>()
                       .ToArray();
        }
    }
}
