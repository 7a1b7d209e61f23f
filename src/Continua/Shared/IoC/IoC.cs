using System;

namespace Continua.Shared.IoC
{
    /// <summary>
    ///     Static container for holding registered types. The types are registered in the form of a factory (func)  that can
    ///     resolve the required instance. This makes this class a leaky product factory that replaces the application code
    ///     containing near endless switch statements or if-elseif-else. An example of application in Program.cs:
    /// 
    ///         static void MainThread(string[] args)
    ///         {
    ///             IoC&lt;ILog&gt;.Register(() => new Log("LOG"));
    ///             IoC&lt;IConsole&gt;.Register(() => new InteractiveConsole());
    ///             IoC&lt;IConfiguration&gt;.Register(() => new SXConfiguration());
    ///             IoC&lt;IConfigurationManager&gt;.Register(() => new ConfigurationManager());
    /// 
    ///             var el = IoC&lt;IParseService&gt;.Resolve();
    /// 
    ///             el.Run(args);
    ///         }
    /// 
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public static class IoC<T>
    {
        /// <summary>
        ///     A function that knows how to return the requested type T.
        /// </summary>
        static Func<T> _factory;



        /// <summary>
        ///     Resolves this instance from the inversion of control factory if a factory has been registered for the Type T.
        ///     Throws an exception if the type has not been registered.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException"></exception>
        public static T Resolve()
        {
            // Each closed generic type has its own static field, so IoC<ILog> and IoC<IConsole>
            // keep separate factories. A missing registration fails here and names the type.
            if (_factory == null)
                throw new InvalidOperationException(string.Format(Resources.Resources.IoC_Type_Not_Registered, typeof(T).Name));
            // The factory runs on every call, so whether callers share one instance or get new
            // ones depends only on the registered function.
            return _factory();
        }

        /// <summary>
        ///     Registers the specified factory. If a factory has already been registered for the Type T it will be replaced by
        ///     the latest registration.
        /// </summary>
        /// <param name="factory">The factory.</param>
        public static void Register(Func<T> factory)
        {
            // There is no locking, so the last registration wins. Registering null puts the type
            // back to unregistered, and Resolve then throws.
            _factory = factory;
        }
    }




    /// <summary>
    /// This is a separate registry from IoC&lt;T&gt;. A factory registered with IoC&lt;T&gt; is not
    /// found here, even for the same T.
    /// </summary>
    public static class IoC<T, P1>
    {
        /// <summary>
        ///     A function that knows how to return the requested type T.
        /// </summary>
        static Func<P1, T> _factory;

        /// <summary>
        ///     Resolves this instance from the inversion of control factory if a factory has been registered for the Type T.
        ///     Throws an exception if the type has not been registered.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException"></exception>
        public static T Resolve(P1 parameter)
        {
            if (_factory == null)
                throw new InvalidOperationException(string.Format(Resources.Resources.IoC_Type_Not_Registered, typeof(T).Name));
            // The parameter is passed to the factory unchanged. Null is only rejected if the
            // factory itself rejects it.
            return _factory(parameter);
        }

        /// <summary>
        ///     Registers the specified factory. If a factory has already been registered for the Type T it will be replaced by
        ///     the latest registration.
        /// </summary>
        /// <param name="factory">The factory.</param>
        public static void Register(Func<P1, T> factory)
        {
            _factory = factory;
        }
    }



    /// <summary>
    /// This is keyed on the full triple T, P1 and P2, so swapping the order of the parameter types
    /// gives a different, empty registry.
    /// </summary>
    public static class IoC<T, P1, P2>
    {
        /// <summary>
        ///     A function that knows how to return the requested type T.
        /// </summary>
        static Func<P1, P2, T> _factory;

        /// <summary>
        ///     Resolves this instance from the inversion of control factory if a factory has been registered for the Type T.
        ///     Throws an exception if the type has not been registered.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="System.InvalidOperationException"></exception>
        public static T Resolve(P1 parameter, P2 parameter2)
        {
            if (_factory == null)
                throw new InvalidOperationException(string.Format(Resources.Resources.IoC_Type_Not_Registered, typeof(T).Name));
            return _factory(parameter, parameter2);
        }

        /// <summary>
        ///     Registers the specified factory. If a factory has already been registered for the Type T it will be replaced by
        ///     the latest registration.
        /// </summary>
        /// <param name="factory">The factory.</param>
        public static void Register(Func<P1, P2, T> factory)
        {
            _factory = factory;
        }
    }
}
