/*
 * Holds one WCF channel to a service contract, opens it lazily on the first Proxy access and tears
 * it down in Dispose. Initialise builds a net.tcp address from the host, the port and the
 * contract's type name. It attaches the protobuf-net and user-name endpoint behaviors, then opens
 * the channel with the binding from CreateBinding. Both methods are virtual so a subclass can swap
 * the transport while reusing State, Proxy and Dispose. Once Dispose has run, the next Proxy
 * access opens a fresh channel.
 */
using System;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using ProtoBuf.ServiceModel;

namespace Continua.Shared
{
    internal class ServiceClient<TServiceContract> : IServiceClient<TServiceContract>, IDisposable
        where TServiceContract : class
    {
        /// <summary>
        /// Null until the first Proxy access, and set back to null by Dispose. State and Proxy both
        /// branch on it.
        /// </summary>
        private IClientChannel _clientProxy;

        public ServiceClient(IIdentity identity, string hostNameOrIPAddress, int port)
        {
            Identity = identity;
            HostNameOrIPAddress = hostNameOrIPAddress;
            Port = port;
        }

        public string HostNameOrIPAddress { get; private set; }
        public int Port { get; private set; }

        public IIdentity Identity { get; private set; }

        /// <summary>
        /// Applied on every Proxy read, not cached, so it can wrap the raw channel proxy afresh
        /// each time.
        /// </summary>
        public Func<TServiceContract, TServiceContract> Proxify { get; set; }

        protected virtual IClientChannel Initialise()
        {
            var binding = CreateBinding();

            var epAddress = new Uri(string.Format(CultureInfo.InvariantCulture, "net.tcp://{0}:{1}/{2}", GetHostString(), Port, typeof(TServiceContract).Name));
            // Under message security the client checks that the service's identity matches this
            // DNS identity.
            var endpointAddress = new EndpointAddress(epAddress, new DnsEndpointIdentity("RentaRelServer"));

            var factory = new ChannelFactory<TServiceContract>(binding, endpointAddress);

            factory.Endpoint.Behaviors.Clear();
            factory.Endpoint.Behaviors.Add(new ProtoEndpointBehavior());

            var currentUserName = Identity == null || string.IsNullOrEmpty(Identity.Name) ? "Anonymous" : Identity.Name;

            factory.Endpoint.Behaviors.Add(new ContinuaClientEnpointBehavior(currentUserName));
            factory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
            // Because the binding uses the UserName message credential, this same name also
            // travels as the message credential.
            factory.Credentials.UserName.UserName = currentUserName;
            var clientProxy = (IClientChannel)factory.CreateChannel();
            clientProxy.OperationTimeout = new TimeSpan(0, 2, 0);
            clientProxy.Open();

            return clientProxy;
        }

        protected virtual Binding CreateBinding()
        {
            NetTcpBinding netTcpBinding = null;
            netTcpBinding = new NetTcpBinding(SecurityMode.Message);
            netTcpBinding.MaxReceivedMessageSize = 4194304;
            netTcpBinding.Security.Transport.ClientCredentialType = TcpClientCredentialType.Certificate;
            netTcpBinding.Security.Transport.ProtectionLevel = ProtectionLevel.None;
            // This must match the UserName credential set on the factory in Initialise.
            netTcpBinding.Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            // MaxBufferSize matches the final MaxReceivedMessageSize, as buffered transfer
            // requires, and each reader quota gets the same limit.
            netTcpBinding.MaxBufferPoolSize = 919430499;
            netTcpBinding.MaxBufferSize = 919430499;
            netTcpBinding.MaxReceivedMessageSize = 919430499;
            netTcpBinding.ReaderQuotas.MaxStringContentLength = 919430499;
            netTcpBinding.ReaderQuotas.MaxArrayLength = 919430499;
            netTcpBinding.ReaderQuotas.MaxBytesPerRead = 919430499;
            netTcpBinding.ReaderQuotas.MaxNameTableCharCount = 919430499;
            netTcpBinding.ReaderQuotas.MaxDepth = 919430499;
            

            netTcpBinding.ReceiveTimeout = new TimeSpan(0, 5, 0);
            netTcpBinding.CloseTimeout = new TimeSpan(0, 5, 0);
            netTcpBinding.MaxConnections = 200;

            return netTcpBinding;
        }

        #region IServiceClient<TServiceContract> Members

        /// <summary>
        /// Reports Faulted when no channel exists, both before the first Proxy access and after
        /// Dispose, so callers never see Created for an unopened client.
        /// </summary>
        public CommunicationState State
        {
            get
            {
                if (_clientProxy != null)
                {
                    return _clientProxy.State;
                }
                return CommunicationState.Faulted;
            }
        }

        public TServiceContract Proxy
        {
            get
            {
                // If Initialise throws, the field stays null and the next access tries again.
                if (_clientProxy == null) _clientProxy = Initialise();

                // The channel implements the contract, so this cast yields a non-null proxy.
                var proxy = _clientProxy as TServiceContract;
                return Proxify != null ? Proxify.Invoke(proxy) : proxy;
            }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// A faulted channel is aborted because closing it would throw, while an opened one is
        /// closed gracefully. Any other state is only disposed. Errors are swallowed at each step,
        /// and the field is nulled so Dispose can repeat.
        /// </summary>
        public void Dispose()
        {
            if (_clientProxy != null)
            {
                try
                {
                    try
                    {
                        if (_clientProxy.State == CommunicationState.Faulted)
                        {
                            _clientProxy.Abort();
                        }
                        else if (_clientProxy.State == CommunicationState.Opened)
                        {
                            _clientProxy.Close();
                        }
                    }
// ReSharper disable EmptyGeneralCatchClause
                    catch { }
// ReSharper restore EmptyGeneralCatchClause
                }
                finally
                {
                    try
                    {
                        _clientProxy.Dispose();
                    }
// ReSharper disable EmptyGeneralCatchClause
                    catch { }
// ReSharper restore EmptyGeneralCatchClause
                    _clientProxy = null;
                }
            }
        }

        #endregion

        protected string GetHostString()
        {
            //IPv6, [, ] milk the bits
            IPAddress hostAddress;
            if (IPAddress.TryParse(HostNameOrIPAddress, out hostAddress))
            {
                if (hostAddress.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    return string.Format("[{0}]", HostNameOrIPAddress);
                }
            }
            //IPv4 or hostname
            return HostNameOrIPAddress;
        }
    }
}
