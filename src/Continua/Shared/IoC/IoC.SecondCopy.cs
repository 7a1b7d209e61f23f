/*
 * Stores one parameterless factory per T in static state; Resolve calls it afresh each time, so
 * instance lifetime is up to the factory.
 */
using System;

namespace Continua.Shared.IoC
{
    public static class IoC<T>
    {
        private static Func<T> _factory;

        public static T Resolve()
        {
            // Registering null also leads here.
            if (_factory == null)
                throw new InvalidOperationException(String.Format(Resources.Resources.IoC_Type_Not_Registered, typeof(T).Name));

            return _factory();
        }

        public static void Register(Func<T> factory)
        {
            _factory = factory;
        }
    }
}
