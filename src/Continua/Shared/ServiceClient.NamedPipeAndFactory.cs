/*
 * Builds WCF clients that reach a service contract over a local named pipe, plus a static factory
 * that picks between that pipe client and the TCP client. ServiceClientNP keeps the base class's
 * lazy proxy creation, Proxify wrapping and Dispose teardown, and overrides only the binding and
 * the channel setup. The pipe address uses only the contract's type name and always targets
 * localhost, so the host and port the client was given play no part in the connection. The
 * factory's CreateClient returns the pipe client and CreateIPClient returns the TCP client.
 */
using System;
using System.Globalization;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ProtoBuf.ServiceModel;

namespace Continua.Shared
{
    internal class ServiceClientNP<TServiceContract> : ServiceClient<TServiceContract>, IDisposable where TServiceContract : class
    {
        /// <summary>
        /// Port is passed as 0 because a pipe endpoint has no port, and the host string is stored
        /// but never read by this class's Initialise.
        /// </summary>
        public ServiceClientNP(IIdentity identity, string hostNameOrIPAddress)
            : base(identity, hostNameOrIPAddress, 0)
        {
        }

        protected override Binding CreateBinding()
        {
            // MaxBufferSize is kept equal to MaxReceivedMessageSize, which WCF requires for
            // buffered transfer, and every reader quota gets the same limit.
            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                          {
                              MaxReceivedMessageSize = 919430499,
                              Security =
                              {
                                  Transport =
                                  {
                                      ProtectionLevel = ProtectionLevel.None
                                  }
                              },
                              MaxBufferPoolSize = 919430499,
                              MaxBufferSize = 919430499,
                              ReaderQuotas =
                              {
                                  MaxStringContentLength = 919430499,
                                  MaxArrayLength = 919430499,
                                  MaxBytesPerRead = 919430499,
                                  MaxNameTableCharCount = 919430499,
                                  MaxDepth = 919430499
                              },
                              ReceiveTimeout = new TimeSpan(0, 5, 0),
                              CloseTimeout = new TimeSpan(0, 5, 0),
                              MaxConnections = 200
                          };

            return binding;
        }

        protected override IClientChannel Initialise()
        {
            var binding = CreateBinding();
            var epAddress = new EndpointAddress(string.Format(CultureInfo.InvariantCulture, "net.pipe://localhost/ContinuaCI/{0}", typeof(TServiceContract).Name));
            var npFactory = new ChannelFactory<TServiceContract>(binding, epAddress);

            // Clearing first leaves exactly two endpoint behaviors, the protobuf-net serializer
            // and the user-name behavior, so the service must be configured to read protobuf-net
            // messages too.
            npFactory.Endpoint.Behaviors.Clear();
            npFactory.Endpoint.Behaviors.Add(new ProtoEndpointBehavior());
            // A null identity or an empty name is sent as "Anonymous".
            var currentUserName = Identity == null || string.IsNullOrEmpty(Identity.Name) ? "Anonymous" : Identity.Name;
            npFactory.Endpoint.Behaviors.Add(new ContinuaClientEnpointBehavior(currentUserName));
            // CreateChannel returns a proxy that implements both the contract and IClientChannel,
            // which is why this cast succeeds.
            var np_clientProxy = (IClientChannel)npFactory.CreateChannel();
            np_clientProxy.OperationTimeout = new TimeSpan(0, 2, 0);
            // Each call gets a two-minute timeout, and Open is synchronous, so a missing pipe
            // surfaces here as an exception on the first Proxy access.
            np_clientProxy.Open();

            return np_clientProxy;
        }
    }

    public static class ServiceClientFactory<TServiceContract> where TServiceContract : class
    {
        public static IServiceClient<TServiceContract> CreateClient(IIdentity identity, string hostNameOrIPAddress)
        {
            // The host argument is handed through, but the pipe endpoint ignores it.
            return new ServiceClientNP<TServiceContract>(identity, hostNameOrIPAddress);
        }

        public static IServiceClient<TServiceContract> CreateIPClient(IIdentity identity, string hostNameOrIPAddress, int port)
        {
            // The TCP client uses host, port and contract name to build its net.tcp address.
            return new ServiceClient<TServiceContract>(identity, hostNameOrIPAddress, port);
        }
    }
}
