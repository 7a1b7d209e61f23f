/*
 * Provides a WCF service behavior that sets up every ChannelDispatcher on the host when dispatch
 * is applied. Each one gets an error handler that writes to the application log. Each of its
 * endpoints gets a ContinuaInstanceProvider, so service objects are built with the application
 * context. The context given to the constructor is shared by all the handlers and providers it
 * creates. Binding parameters and validation are left unchanged.
 */
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.ServiceModel;

namespace Continua.Shared.Application.Services
{
    public class ContinuaServiceBehavior : IServiceBehavior
    {
        private readonly IApplicationContext _applicationContext;

        public ContinuaServiceBehavior(IApplicationContext applicationContext)
        {
            _applicationContext = applicationContext;
        }

        public void AddBindingParameters(ServiceDescription serviceDescription,
                                        ServiceHostBase serviceHostBase,
                                        System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints,
                                        BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription,
                                            ServiceHostBase serviceHostBase)
        {
            // Only ChannelDispatcher exposes error handlers and endpoints, so other dispatcher
            // kinds are skipped.
            foreach (ChannelDispatcherBase dispatcherBase in serviceHostBase.ChannelDispatchers)
            {
                var channelDispatcher = dispatcherBase as ChannelDispatcher;
                if (channelDispatcher != null)
                {
                    channelDispatcher.ErrorHandlers.Add(new BasicErrorHandler(_applicationContext.Log)); 
                    foreach (EndpointDispatcher endpointDispatcher in channelDispatcher.Endpoints)
                    {
                        // This replaces the endpoint's default instance provider, which would need
                        // a parameterless constructor.
                        endpointDispatcher.DispatchRuntime.InstanceProvider = new ContinuaInstanceProvider(
                            serviceDescription.ServiceType, _applicationContext);
                    }
                }
            }
        }

        public void Validate(ServiceDescription serviceDescription,
                                ServiceHostBase serviceHostBase)
        {
        }


    }
}
