using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using Autofac;

namespace Continua.Shared.Application.Services
{
    /// <summary>
    /// Resolves each service instance from its own lifetime scope, which holds the calling user
    /// when the client sent one, and disposes the scope when WCF releases the instance.
    /// </summary>
    public class ContinuaDIInstanceProvider : IInstanceProvider
    {
        private readonly ILifetimeScope _rootLifetimeScope;
        private readonly ContinuaServiceImplementationData _serviceData;
        private readonly ConcurrentDictionary<object, ILifetimeScope> _scopes = new ConcurrentDictionary<object, ILifetimeScope>();

        public ContinuaDIInstanceProvider(ILifetimeScope rootLifetimeScope, ContinuaServiceImplementationData serviceData)
        {
            _rootLifetimeScope = rootLifetimeScope;
            _serviceData = serviceData;
        }

        public object GetInstance(InstanceContext instanceContext, Message message)
        {
            var index = message != null ? message.Headers.FindHeader("ContinuaUser", "ns") : -1;
            var user = index != -1 ? message.Headers.GetHeader<string>(index) : null;

            var scope = _rootLifetimeScope.BeginLifetimeScope(builder =>
            {
                if (user != null)
                    builder.RegisterInstance(new WcfUser(user)).As<IWcfUser>();
            });

            var instance = scope.Resolve(_serviceData.ServiceTypeToHost);
            _scopes[instance] = scope;
            return instance;
        }

        public object GetInstance(InstanceContext instanceContext)
        {
            return GetInstance(instanceContext, null);
        }

        public void ReleaseInstance(InstanceContext instanceContext, object instance)
        {
            // Disposing the scope disposes the instance and everything resolved with it.
            if (_scopes.TryRemove(instance, out var scope))
                scope.Dispose();
        }
    }
}
