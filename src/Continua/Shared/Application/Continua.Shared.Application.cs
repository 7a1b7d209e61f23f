/*
 * Holds one ApplicationSingleton per type, keyed by the generic type argument used at registration
 * rather than the instance's runtime type, and remembers the order in which types were added.
 * Callers register instances directly or through a factory, then look them up by type or through
 * IServiceProvider. StartAll runs each OnApplicationStarting hook, and ReleaseAll stops and
 * disposes every instance in reverse registration order, leaving the manager empty.
 */
namespace Continua.Shared.Application
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;

    using Logging;

    /// <summary>
    /// Base for objects held by the manager; the three hooks do nothing unless overridden, so a
    /// subclass only overrides the stages it needs.
    /// </summary>
    public abstract class ApplicationSingleton : IDisposable
    {
        public virtual void OnApplicationStopping()
        {
        }

        public virtual void OnApplicationStarting()
        {
        }

        public virtual void Dispose()
        {
        }
    }

    public interface IApplicationSingletonManager : IServiceProvider
    {
        T GetInstanceOrRegister<T>(Func<T> activationFunc) where T : ApplicationSingleton;

        bool TryRegisterInstance<T>(T instance) where T : ApplicationSingleton;

        T RegisterInstance<T>(T instance) where T : ApplicationSingleton;

        T RegisterInstance<T>(Func<T> activationFunc) where T : ApplicationSingleton;

        bool TryGetInstance<T>(out T instance) where T : ApplicationSingleton;

        T GetInstance<T>() where T : ApplicationSingleton;

        void ReleaseAll();

        void StartAll();
    }

    public class ApplicationSingletonManager : IApplicationSingletonManager
    {
        /// <summary>
        /// Keyed by typeof(T) at registration, so a Derived instance registered through
        /// RegisterInstance&lt;Base&gt; answers GetInstance&lt;Base&gt; but not
        /// GetInstance&lt;Derived&gt;.
        /// </summary>
        readonly Dictionary<Type, ApplicationSingleton> _singletons;
        /// <summary>
        /// Mirrors the dictionary's keys in insertion order so ReleaseAll can walk them backwards.
        /// </summary>
        readonly List<Type> _registrationOrder;

        public ApplicationSingletonManager()
        {
            _singletons = new Dictionary<Type, ApplicationSingleton>();
            _registrationOrder = new List<Type>();
        }

        public T GetInstanceOrRegister<T>(Func<T> activationFunc) where T : ApplicationSingleton
        {
            ApplicationSingleton value;
            // The factory is invoked only when no instance of T is registered yet; otherwise the
            // stored instance is returned.
            if (!_singletons.TryGetValue(typeof (T), out value))
            {
                value = RegisterInstance(activationFunc);
            }

            return value as T;
        }

        public T RegisterInstance<T>(Func<T> activationFunc) where T : ApplicationSingleton
        {
            // The factory runs before the duplicate check, so on a duplicate the new instance is
            // still created and then an ArgumentException is thrown.
            T instance = activationFunc.Invoke();
            RegisterInstance(instance);

            return instance;
        }

        public T RegisterInstance<T>(T instance) where T : ApplicationSingleton
        {
            if (!TryRegisterInstance(instance))
            {
                throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "Can not register instance as another instance of type '{0}' has already been registered.", typeof(T).Name));
            }

            return instance;
        }

        public bool TryRegisterInstance<T>(T instance) where T : ApplicationSingleton
        {
            // You cant registe more than one singleton of the same type.
            if (_singletons.ContainsKey(typeof(T)))
            {
                return false;
            }

            // Both collections are updated together; ReleaseAll relies on every entry in the order
            // list having a matching dictionary entry.
            _singletons.Add(typeof(T), instance);
            _registrationOrder.Add(typeof(T));
            return true;
        }

        public bool TryGetInstance<T>(out T instance) where T : ApplicationSingleton
        {
            // The out parameter must be assigned even when the lookup fails.
            instance = null;
            ApplicationSingleton result;
            if (_singletons.TryGetValue(typeof(T), out result))
            {
                instance = result as T;
                return true;
            }

            return false;
        }

        public T GetInstance<T>() where T : ApplicationSingleton
        {
            if (_singletons.ContainsKey(typeof(T)))
            {
                return _singletons[typeof(T)] as T;
            }

            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Could not get singleton of type '{0}' as no instances have been registered.", typeof(T).Name));
        }

        public void ReleaseAll()
        {
            // Stop and dispose of singletons in reverse order to ensure dependencies can be cleanly 
            // disconnected.
            for (int i = _registrationOrder.Count - 1; i >= 0; i--)
            {
                Type type = _registrationOrder[i];
                ApplicationSingleton singleton = _singletons[type];

                Log.Write.Debug("Stopping and disposing of singleton, '{0}'.", singleton.GetType().Name);
                
                // A failing stop hook is logged, and the singleton is still disposed and removed,
                // so the remaining entries keep being released.
                try
                {
                    singleton.OnApplicationStopping();
                }
                catch (Exception ex)
                {
                    Log.Write.Error(Importance.High, "Singleton Manager", "Failed to stop singleton of type '{0}' as the following exception was thrown. {1}", singleton.GetType().Name, ex.ToString());
                }

                singleton.Dispose();
                _singletons.Remove(type);
            }

            _registrationOrder.Clear();
            _singletons.Clear();
        }

        public void StartAll()
        {
            // Iterates the dictionary rather than _registrationOrder, so the start order follows
            // dictionary enumeration.
            foreach (ApplicationSingleton singleton in _singletons.Values)
            {
                Log.Write.Debug(string.Format(CultureInfo.CurrentCulture, "Starting singleton, '{0}'.", singleton.GetType().Name));
                singleton.OnApplicationStarting();
            }
        }

        /// <summary>
        /// Uses the same dictionary and key type as GetInstance, and throws for an unknown type
        /// instead of returning null.
        /// </summary>
        public object GetService(Type serviceType)
        {
            if (_singletons.ContainsKey(serviceType))
            {
                return _singletons[serviceType];
            }
            
            throw new InvalidOperationException(string.Format(CultureInfo.CurrentCulture, "Could not get singleton of type '{0}' as no instances have been registered.", serviceType.Name));
        }
    }
}
