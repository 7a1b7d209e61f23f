/*
 * Builds WCF clients for a service contract over either a local named pipe or TCP. Each client
 * uses protobuf serialization and sends the caller's user name as a message header. Two private
 * builders set up a channel factory per transport, using the contract's type name as the last
 * segment of the endpoint address, and the public methods wrap those factories in ServiceClient
 * instances that open channels lazily. Factories can be reused through one static dictionary per
 * contract type, keyed by host, transport details and identity name.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceModel;
using Continua.Shared.ServiceBindings;
using ProtoBuf.ServiceModel;

namespace Continua.Shared.WCF.Client;

public static class ServiceClientFactory<TServiceContract>
    where TServiceContract : class
{
    private static ChannelFactory<TServiceContract> CreateNPFactory(IIdentity identity,
        TransferMode transferMode)
    {
        var binding = BindingFactory.CreateNetNamedPipeBinding(transferMode);

        var serviceName = typeof(TServiceContract).Name;

        var endpointAddress =
            new EndpointAddress("net.pipe://localhost/ContinuaCI/" + serviceName);

        var channelFactory = new ChannelFactory<TServiceContract>(binding, endpointAddress);
        // Clearing first drops whatever behaviours the factory started with, so only the protobuf
        // and user-name behaviours added next apply.
        channelFactory.Endpoint.Behaviors.Clear();
        channelFactory.Endpoint.Behaviors.Add(new ProtoEndpointBehavior());

        // A null identity, or one with an empty name, is sent as Anonymous.
        var userName = identity == null || string.IsNullOrEmpty(identity.Name)
            ? "Anonymous"
            : identity.Name;
        channelFactory.Endpoint.Behaviors.Add(new ContinuaClientEnpointBehavior(userName));

        return channelFactory;
    }

    private static ChannelFactory<TServiceContract> CreateIPFactory(IIdentity identity,
        string hostNameOrIPAddress, int port, TimeSpan? openTimeout = null,
        TimeSpan? sendTimeout = null)
    {
        var binding = BindingFactory.CreateNetTcpBinding(openTimeout, sendTimeout);
        var customBinding = BindingFactory.GetCustomBindingUpdatedWithMaxSkewSetting(binding);

        var hostString = GetHostString(hostNameOrIPAddress);
        var serviceName = typeof(TServiceContract).Name;

        // The expected server identity is a fixed DNS name, independent of the host being dialled.
        var endpointAddress = new EndpointAddress(
            new Uri($"net.tcp://{hostString}:{port}/{serviceName}"),
            new DnsEndpointIdentity("RentaRelServer"));

        var channelFactory = new ChannelFactory<TServiceContract>(binding, endpointAddress);
        // When the helper returns a custom binding, it replaces the TCP binding on the endpoint; a
        // null result keeps the original binding.
        if (customBinding != null)
            channelFactory.Endpoint.Binding = customBinding;

        channelFactory.Endpoint.Behaviors.Clear();
        channelFactory.Endpoint.Behaviors.Add(new ProtoEndpointBehavior());

        var userName = identity == null || string.IsNullOrEmpty(identity.Name)
            ? "Anonymous"
            : identity.Name;
        channelFactory.Endpoint.Behaviors.Add(new ContinuaClientEnpointBehavior(userName));

        channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode =
            System.ServiceModel.Security.X509CertificateValidationMode.None;
        // The same resolved name, including Anonymous, is also set as the user-name credential.
        channelFactory.Credentials.UserName.UserName = userName;

        return channelFactory;
    }

    public static IServiceClient<TServiceContract> CreateClient(IIdentity identity,
        string hostNameOrIPAddress, TimeSpan? operationTimout = null,
        TransferMode transferMode = TransferMode.Buffered)
    {
        // Each call builds a new pipe factory and passes port 0. The host name is stored on the
        // client, but the pipe address always points at localhost.
        return new ServiceClient<TServiceContract>(
            CreateNPFactory(identity, transferMode), identity, hostNameOrIPAddress,
            0, operationTimout);
    }

    private static readonly ConcurrentDictionary<string, ChannelFactory<TServiceContract>>
        _cachedFactories = new();

    public static IServiceClient<TServiceContract> CreateClientWithCachedFactory(
        IIdentity identity, string hostNameOrIPAddress)
    {
        // For example, host "Build01" with identity name "bob" gives "build01:np|bob", while a
        // null identity leaves the part after the bar empty. Lowercasing lets host names that
        // differ only in case share one factory.
        var cacheKey = hostNameOrIPAddress.ToLower() + ":np|" + identity?.Name;
        if (!_cachedFactories.TryGetValue(cacheKey, out var factory))
        {
            factory = CreateNPFactory(identity, TransferMode.Buffered);
            // CreateClient sometimes gets called multiple times after a failure, if so all the created factories after
            // the first one will be discarded
            _cachedFactories.AddOrUpdate(cacheKey, factory,
                (_, __) => factory);
        }

        // Clients built from cached pipe factories get port 0 and the two-minute default operation
        // timeout.
        return new ServiceClient<TServiceContract>(factory, identity, hostNameOrIPAddress);
    }

    private static string GetHostString(string hostNameOrIPAddress)
    {
        if (IPAddress.TryParse(hostNameOrIPAddress, out var address))
            if (address.AddressFamily == AddressFamily.InterNetworkV6)
                return $"[{hostNameOrIPAddress}]";

        return hostNameOrIPAddress;
    }

    public static IServiceClient<TServiceContract> CreateIPClientWithCachedFactory(
        IIdentity identity, string hostNameOrIPAddress, int port, bool useCache = true,
        TimeSpan? openTimeout = null, TimeSpan? sendTimeout = null, TimeSpan? operationTimeout = null)
    {
        // Each timeout that is set adds a colon-prefixed segment to the key. For example, host
        // "Srv", port 8000, a 30-second open timeout and identity "bob" give
        // "srv:8000:00:00:30|bob". Differing timeouts therefore get separate factories.
        var openTimeoutText = openTimeout.HasValue ? $":{openTimeout.Value}" : string.Empty;
        var sendTimeoutText = sendTimeout.HasValue ? $":{sendTimeout.Value}" : string.Empty;
        var operationTimeoutText = operationTimeout.HasValue ? $":{operationTimeout.Value}" : string.Empty;

        var cacheKey = $"{hostNameOrIPAddress.ToLower()}:{port}{openTimeoutText}{sendTimeoutText}{operationTimeoutText}|{identity?.Name}";
        // With useCache false, a new factory is always built, and it still overwrites any entry
        // stored under the same key.
        if (!useCache || !_cachedFactories.TryGetValue(cacheKey, out var factory))
        {
            factory = CreateIPFactory(identity, hostNameOrIPAddress, port, openTimeout, sendTimeout);
            // CreateClient sometimes gets called multiple times after a failure, if so all the created factories after
            // the first one will be discarded
            _cachedFactories.AddOrUpdate(cacheKey, factory,
                (_, __) => factory);
        }

        // The operation timeout is part of the key but is applied to each channel by ServiceClient
        // rather than by the factory.
        return new ServiceClient<TServiceContract>(factory, identity, hostNameOrIPAddress, port, operationTimeout);
    }
}
