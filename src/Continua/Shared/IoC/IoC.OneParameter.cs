/*
 * Keeps one factory per closed T and P1 pair; Resolve passes its argument to it and throws until
 * Register has supplied one.
 */
using System;

namespace Continua.Shared.IoC
{
    public static class IoC<T, P1>
    {
        private static Func<P1, T> _factory;

        public static T Resolve(P1 parameter)
        {
            if (_factory == null)
                throw new InvalidOperationException(String.Format(Resources.Resources.IoC_Type_Not_Registered, typeof(T).Name));

            return _factory(parameter);
        }

        public static void Register(Func<P1, T> factory)
        {
            // A later call replaces the earlier factory.
            _factory = factory;
        }
    }
}
