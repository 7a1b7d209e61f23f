/*
 * Wraps a WCF channel factory so that callers get a lazily opened proxy for a service contract and
 * can release it through Dispose. The first read of Proxy creates one channel from the factory,
 * sets its timeout, opens it and keeps it. Later reads reuse that channel, optionally passing it
 * through the Proxify hook. Dispose closes or aborts the channel depending on its state, swallows
 * any errors and clears the field, so a later Proxy read opens a fresh channel.
 */
using System;
using System.Security.Principal;
using System.ServiceModel;

namespace Continua.Shared.WCF.Client;

public interface IServiceClient<out TServiceContract> : IDisposable
{
    TServiceContract Proxy { get; }
    CommunicationState State { get; }
}

internal class ServiceClient<TServiceContract> : IServiceClient<TServiceContract>
    where TServiceContract : class
{
    private IClientChannel _clientProxy;

    private readonly ChannelFactory<TServiceContract> _channelFactory;
    private readonly TimeSpan _operationTimeout;

    public ServiceClient(ChannelFactory<TServiceContract> channelFactory, IIdentity identity,
        string hostNameOrIPAddress, int port = 0, TimeSpan? operationTimeout = null)
    {
        _channelFactory = channelFactory;
        Identity = identity;
        HostNameOrIPAddress = hostNameOrIPAddress;
        Port = port;
        // With no timeout given, each call on the channel is allowed two minutes.
        _operationTimeout = operationTimeout ?? new TimeSpan(0, 2, 0);
    }

    public string HostNameOrIPAddress { get; private set; }
    public int Port { get; private set; }
    public IIdentity Identity { get; private set; }

    public Func<TServiceContract, TServiceContract> Proxify { get; set; }

    protected virtual IClientChannel Initialise()
    {
        if (_channelFactory == null) throw new InvalidOperationException("Channel factory is null");

        var channel = _channelFactory.CreateChannel() as IClientChannel;
        if (channel == null)
            throw new InvalidOperationException("Channel factory did not create a valid proxy");

        channel.OperationTimeout = _operationTimeout;

        channel.Open();

        return channel;
    }

    public CommunicationState State
    {
        get
        {
            // Before the first Proxy read, or after Dispose, there is no channel, and Faulted is
            // reported.
            if (_clientProxy != null)
                return _clientProxy.State;
            return CommunicationState.Faulted;
        }
    }

    public TServiceContract Proxy
    {
        get
        {
            if (_clientProxy == null)
                _clientProxy = Initialise();

            // Proxify receives the same channel cast to the contract and may return a wrapped or
            // replaced proxy, which is then handed out instead.
            var proxy = _clientProxy as TServiceContract;

            if (Proxify != null)
                return Proxify(proxy);

            return proxy;
        }
    }

    public void Dispose()
    {
        if (_clientProxy == null)
            return;

        try
        {
            // A faulted channel can only be aborted, and Close is used only for an opened one.
            // Channels in any other state go straight to disposal in the finally block.
            switch (_clientProxy.State)
            {
                case CommunicationState.Faulted:
                    _clientProxy.Abort();
                    break;
                case CommunicationState.Opened:
                    _clientProxy.Close();
                    break;
            }
        }
        catch
        {
            // no nothing
        }
        finally
        {
            try
            {
                _clientProxy.Dispose();
            }
            catch
            {
                // ignored
            }

            _clientProxy = null;
        }
    }
}
