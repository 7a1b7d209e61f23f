using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Continua.Shared.Resources;

namespace Continua.Shared.Utils
{
    /// <summary>
    /// Argument guards that throw at once, with messages taken from resources.
    /// </summary>
    public static class Ensure
    {
        /// <summary>
        /// Throws an exception if <paramref name="value"/> is null.
        /// </summary>
        /// <typeparam name="T">Type of value.</typeparam>
        /// <param name="value">The value to check.</param>
        /// <param name="name">The name of the value.</param>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
        public static void ArgumentIsNotNull<T>(T value, string name) where T : class
        {
            // Only reference types are accepted, so a value type can't reach this check.
            if (value == null)
            {
                throw new ArgumentNullException(name, string.Format(CultureInfo.CurrentCulture, Resources.Resources.Exception_ParameterCanNotBeNull, typeof(T)));
            }
        }

        /// <summary>
        /// Throws an exception if <paramref name="value"/> is null or empty ("").
        /// </summary>
        /// <param name="value">String value to check.</param>
        /// <param name="name">The name of the value.</param>
        /// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
        /// <exception cref="ArgumentException"><paramref name="value"/> is empty.</exception>
        public static void ArgumentIsNotNullOrEmpty(string value, string name)
        {
            // Null is checked first, so null gives ArgumentNullException rather than
            // ArgumentException.
            ArgumentIsNotNull(value, name);

            if (value.Length == 0)
            {
                throw new ArgumentException(Resources.Resources.Exception_ValueCanNotBeEmpty, name);
            }
        }

        public static void ArgumentIsAssignableFromType<T>(Type type, string name)
        {
            // Passes when type is T itself, derives from T or implements T. For example,
            // ArgumentIsAssignableFromType<IDisposable>(typeof(Stream), ...) passes.
            if (!typeof(T).IsAssignableFrom(type))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, Resources.Resources.Exception_TypeCanNotBeAssignedFromTypeOf, typeof(T).Name, type.Name), name);
            }
        }

        public static void ArgumentIsOfType<TExpected>(object value, string name)
        {
            // Null fails here, since null is never of any type.
            ArgumentIsNotNull(value, nameof(value));

            // Derived types and boxed values of TExpected pass.
            if (!(value is TExpected))
            {
                throw new ArgumentException(
                    string.Format(CultureInfo.CurrentCulture, Resources.Resources.Exception_ArgumentIsNotOfType, name, value.GetType().Name, typeof(TExpected).Name));
            }
        }

        public static void TypeIsDecoratedWith<TAttribute>(Type type)
        {
            ArgumentIsNotNull(type, nameof(type));

            // Attributes declared only on base types do not count, because inherit is false.
            if (type.GetCustomAttributes(typeof(TAttribute), false).Count() == 0)
            {
                throw new InvalidOperationException(
                    string.Format(CultureInfo.CurrentCulture, Resources.Resources.Exception_TypeIsNotDecorated, type.Name, typeof(TAttribute).Name));
            }
        }
    }
}
