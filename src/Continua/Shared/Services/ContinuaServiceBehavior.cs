/*
 * Wires application services into WCF at dispatch time. Every ChannelDispatcher on the host gets a
 * BasicErrorHandler built with the application's log, and every endpoint on it gets a
 * ContinuaInstanceProvider for the service type. AddBindingParameters and Validate do nothing.
 */
using System.Collections.ObjectModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Continua.Shared.Application;

namespace Continua.Shared.Services
{
    public class ContinuaServiceBehavior : IServiceBehavior
    {
        private readonly IApplicationContext _applicationContext;

        public ContinuaServiceBehavior(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, Collection<ServiceEndpoint> endpoints,
                                         BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (var cdb in serviceHostBase.ChannelDispatchers)
            {
                // Dispatchers that are not ChannelDispatcher instances get neither the error
                // handler nor the instance provider.
                var cd = cdb as ChannelDispatcher;
                if (cd != null)
                {
                    // If the application's Log is null, the handler skips logging but still
                    // returns false.
                    cd.ErrorHandlers.Add(new BasicErrorHandler(_applicationContext.Log));
                    foreach (var endpointDispatcher in cd.Endpoints)
                    {
                        // Each endpoint receives its own provider instance, and all of them share
                        // one application context.
                        endpointDispatcher.DispatchRuntime.InstanceProvider = new ContinuaInstanceProvider(serviceDescription.ServiceType, _applicationContext);
                    }
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }
}
