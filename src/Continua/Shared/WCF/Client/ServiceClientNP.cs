/*
 * Opens a named-pipe WCF channel to a service on the local machine, with the pipe address built
 * from the service contract's type name. Initialise sets up the binding, endpoint behaviours and
 * timeout, then returns a channel that is already open.
 */
namespace Continua.Shared.WCF.Client
{
    using System;
    using System.Security.Principal;
    using System.ServiceModel;
    using ProtoBuf.ServiceModel;
    using Continua.Shared.ServiceBindings;
    using System.Globalization;

    internal class ServiceClientNP<TServiceContract> : ServiceClient<TServiceContract>, IDisposable where TServiceContract : class
    {
        public ServiceClientNP(IIdentity identity, string hostNameOrIPAddress) :
            base(null, identity, hostNameOrIPAddress, 0)
        {
        }

        protected override IClientChannel Initialise()
        {
            // Buffered transfer means each message is read in full before it is processed.
            var binding = BindingFactory.CreateNetNamedPipeBinding(TransferMode.Buffered);
            var remoteAddress = new EndpointAddress(string.Format(
                CultureInfo.InvariantCulture, 
                "net.pipe://localhost/ContinuaCI/{0}", 
                typeof(TServiceContract).Name));

            var factory = new ChannelFactory<TServiceContract>(binding, remoteAddress);
            // Clearing first leaves only the protobuf serializer and the client-name behaviour
            // added below on the endpoint.
            factory.Endpoint.Behaviors.Clear();
            factory.Endpoint.Behaviors.Add(new ProtoEndpointBehavior());

            // A null identity and an empty name both fall back to "Anonymous".
            var clientName = Identity == null ||
                            string.IsNullOrEmpty(Identity.Name) ? 
                            "Anonymous" : 
                            Identity.Name;

            factory.Endpoint.Behaviors.Add(new ContinuaClientEnpointBehavior(clientName));

            var channel = (IClientChannel) factory.CreateChannel();
            // Each call may take up to two minutes.
            channel.OperationTimeout = new TimeSpan(0, 2, 0);
            channel.Open();

            return channel as IClientChannel;
        }
    }
}
