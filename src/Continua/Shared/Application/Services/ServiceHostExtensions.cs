using System.ServiceModel;
using Autofac;
using Continua.Shared.Logging;

namespace Continua.Shared.Application.Services
{
    public static class ServiceHostExtensions
    {
        /// <summary>
        /// Makes the host take its TInterface instances from the container instead of creating
        /// them itself.
        /// </summary>
        public static void AddDependencyInjectionBehavior<TInterface>(this ServiceHost serviceHost, ILifetimeScope container, ILogger log)
        {
            var serviceData = new ContinuaServiceImplementationData { ServiceTypeToHost = typeof(TInterface) };
            serviceHost.Description.Behaviors.Add(new ContinuaDIServiceBehavior(container, serviceData, log));
        }
    }
}
