using System;
using System.Globalization;
using System.Linq;


namespace Continua.Shared
{
    /// <summary>
    /// Guard helpers that throw argument and operation exceptions with messages drawn from the
    /// shared resource strings, formatted in the current culture.
    /// </summary>
    public static class Ensure
    {
        /// <summary>
        /// Verifies whether the value passed represents an valid object (i.e. not null), and if not,
        /// will throw an <see cref="ArgumentNullException"/>.
        /// </summary>
        /// <param name="value">The value to verify against for null.</param>
        /// <param name="name">The name of the parameter that was passed in.</param>
        public static void ArgumentIsNotNull<T>(T value, string name) where T : class
        {
            if (value == null)
            {
                // The message names the expected type T rather than the parameter, and the
                // parameter name travels separately as the exception's ParamName.
                throw new ArgumentNullException(name, string.Format(CultureInfo.CurrentCulture, Resources.Exception_ParameterCanNotBeNull, typeof(T)));
            }
        }

        /// <summary>
        /// Verifies whether the string passed in is both non-null and not empty, and will throw
        /// an exception if either occurs.
        /// </summary>
        /// <param name="value">The value to check against.</param>
        /// <param name="name">The name of the parameter that was passed in.</param>
        public static void ArgumentIsNotNullOrEmpty(string value, string name)
        {
            // Null is rejected first so the length check below never dereferences a null string.
            ArgumentIsNotNull(value, name);

            // Only a zero length is rejected; a string of whitespace passes.
            if (value.Length == 0)
            {
                throw new ArgumentException(Resources.Exception_ValueCanNotBeEmpty, name);
            }
        }

        /// <summary>
        /// Verifies if the type passed in is assignable from type T, an exception occurring if the 
        /// type is unable to be assigned.
        /// </summary>
        /// <param name="type">The type to check.</param>
        /// <param name="name">The name of the parameter.</param>
        
        public static void ArgumentIsAssignableFromType<T>(Type type, string name)
        {
            // The check runs from T towards the given type, so a derived type or an implementing
            // class passes, and typeof(T) itself passes.
            if (!typeof(T).IsAssignableFrom(type))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, Resources.Exception_TypeCanNotBeAssignedFromTypeOf, typeof(T).Name, type.Name), name);
            }
        }

        /// <summary>
        /// Verifies the object passed in is of a specified type.
        /// </summary>
        /// <typeparam name="TExpected">The expected type.</typeparam>
        /// <param name="value">The value to check.</param>
        /// <param name="name">The name of the value.</param>
        public static void ArgumentIsOfType<TExpected>( object value, string name )
        {
            // The parameter name handed on is always "value", whatever name the caller passed in.
            ArgumentIsNotNull( value, "value" );

            // The "is" test accepts derived and implementing types as well as the exact type.
            if ( !( value is TExpected ) )
            {
                throw new ArgumentException( string.Format( CultureInfo.CurrentCulture, Resources.Exception_ArgumentIsNotOfType, name, value.GetType().Name, typeof( TExpected ).Name ) );
            }
        }

        /// <summary>
        /// Verifies a given type has been decorated with a given type.
        /// </summary>
        /// <typeparam name="TAttribute">The expected attribute to be defined on the type.</typeparam>
        /// <param name="type">The type to check.</param>
        public static void TypeIsDecoratedWith<TAttribute>(Type type)
        {
            ArgumentIsNotNull(type, "type");

            // Inherited attributes are not searched, so the attribute must sit on the type itself
            // and not only on a base class.
            int count = type.GetCustomAttributes(typeof(TAttribute), false).Count();
            if (count == 0)
            {
                throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, Resources.Exception_TypeIsNotDecorated, type.Name, typeof(TAttribute).Name));
            }
        }
    }
}
