/*
 * Adds the user name given at construction to outgoing client calls. When the endpoint's client
 * runtime is built, it registers a message inspector that writes that name into each request as a
 * header. The binding, dispatch and validation hooks are left empty.
 */
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Continua.Shared.WCF.Client;

internal class ContinuaClientEnpointBehavior : IEndpointBehavior
{
    private readonly string _userName;

    public ContinuaClientEnpointBehavior(string userName)
    {
        _userName = userName;
    }

    public void AddBindingParameters(ServiceEndpoint endpoint,
        BindingParameterCollection bindingParameters)
    {
    }

    public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
    {
        var inspector = new ContinuaClientMessageInspector(_userName);
        clientRuntime.MessageInspectors.Add(inspector);
    }

    public void ApplyDispatchBehavior(ServiceEndpoint endpoint,
        EndpointDispatcher endpointDispatcher)
    {
    }

    public void Validate(ServiceEndpoint endpoint)
    {
    }

}
