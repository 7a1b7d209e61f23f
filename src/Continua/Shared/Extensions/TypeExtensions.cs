using System;
using System.Linq;

namespace Continua.Shared.Extensions
{
    public static class TypeExtensions
    {
        /// <summary>
        /// True when a T variable can hold a value of this type: T itself, a subclass or an
        /// implementation.
        /// </summary>
        public static bool IsAssignableTo<T>(this Type type)
        {
            return typeof(T).IsAssignableFrom(type);
        }

        /// <summary>
        /// True when the type derives, at any depth, from the class T (not T itself).
        /// </summary>
        public static bool Inherits<T>(this Type type)
        {
            return type.IsSubclassOf(typeof(T));
        }

        /// <summary>
        /// True when the type implements the interface T.
        /// </summary>
        public static bool Implements<T>(this Type type)
        {
            return typeof(T).IsInterface && typeof(T).IsAssignableFrom(type) && type != typeof(T);
        }

        /// <summary>
        /// The name as written in C#, with its type arguments: "List&lt;String&gt;" rather than "List`1".
        /// </summary>
        public static string GenericTypeNameToString(this Type type)
        {
            if (!type.IsGenericType)
            {
                return type.Name;
            }

            var name = type.Name.Substring(0, type.Name.IndexOf('`'));
            return name + "<" + string.Join(", ", type.GetGenericArguments().Select(GenericTypeNameToString)) + ">";
        }
    }
}
