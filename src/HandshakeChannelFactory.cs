using System;
using Rebex.Net;

/// <summary>
/// Makes the TLS 1.3 channel of a TlsSocket: a Tls13Channel over the socket's own channel, its
/// dataflow built by the socket's entry-nodes factory.
/// </summary>
internal class HandshakeChannelFactory
{
    private readonly IChannel _channel;
    private readonly ITransport2 _transport;
    private readonly TlsSocket _socket;
    private readonly EntryNodesFactory _entryNodesFactory;

    public HandshakeChannelFactory(IChannel channel, ITransport2 transport, TlsSocket socket, EntryNodesFactory entryNodesFactory)
    {
        if (channel == null)
            throw new ArgumentNullException(nameof(channel));
        if (transport == null)
            throw new ArgumentNullException(nameof(transport));
        if (entryNodesFactory == null)
            throw new ArgumentNullException(nameof(entryNodesFactory));

        _channel = channel;
        _transport = transport;
        _socket = socket;
        _entryNodesFactory = entryNodesFactory;
    }

    public ITransport2 Transport => _transport;

    public TlsSocket Socket => _socket;

    /// <summary>
    /// The services of one TLS 1.3 connection: certificate services and the ClientHello handler
    /// answer from the socket's settings. The channel's configuration and the handshake settings
    /// (ClientHelloMessage.Providers) both carry them.
    /// </summary>
    public ProviderSet CreateServices(ConnectionTarget settings)
    {
        var certificates = new Tls13CertificateService(settings, _socket);
        return new ProviderSet
        {
            Hasher = certificates,
            Packer = certificates,
            Padding = new Tls13ClientHelloHandler(settings, _socket),
        };
    }

    /// <summary>
    /// The channel for the end the settings name, with the time limit (milliseconds, -1 for none)
    /// for reads, writes and the closing wait.
    /// </summary>
    public Tls13Channel CreateChannel(ConnectionTarget settings, int timeout, ProviderSet services)
    {
        EndPointRole role = settings.ConnectionEnd == TlsConnectionEnd.Server ? EndPointRole.Server : EndPointRole.Client;
        var configuration = new Tls13Configuration(role, new ConnectionTimeouts(timeout, timeout, timeout), (OneOrMany<ProtocolVersion3>)ProtocolVersion3.Tls13, services);
        return new Tls13Channel(_channel, _entryNodesFactory, configuration);
    }
}
