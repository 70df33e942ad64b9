using System;
using System.Net.Sockets;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;

/// <summary>
/// The TLS 1.3 core of a TlsSocket: the handshake and the data run through a Tls13Channel that
/// HandshakeChannelFactory makes at the first handshake. Before that, bytes pass through unencrypted
/// as in every core (TlsCoreBase).
/// </summary>
internal class ChannelContext : TlsCoreBase
{
    private readonly HandshakeChannelFactory _factory;
    private Tls13Channel _tlsChannel;
    private ProviderSet _services;
    private bool _isSecure;

    public ChannelContext(HandshakeChannelFactory factory, LogWriter2 logWriter) : base(factory.Transport)
    {
        _factory = factory;
        Owner = factory.Socket;
        LogWriter = logWriter;
    }

    public override bool IsSecure => _isSecure;

    /// <summary>
    /// What the handshake recorded in the connection info of the channel's services.
    /// </summary>
    private Optional<TlsConnectionInfo> ConnectionInfo => _services != null ? _services.Compressor : Optional<TlsConnectionInfo>.None;

    public override TlsCipher Cipher => ConnectionInfo.Bind(info => info.Cipher).ValueOr(TlsCipher.None);

    /// <summary>
    /// The peer's chain: the client's on the server end, the server's on the client end.
    /// </summary>
    public override CertificateChain BytesReceived => ConnectionInfo.Bind(info => info.ResumptionKey)
        .Bind(pair => ConnectionEnd == TlsConnectionEnd.Server ? pair.First : pair.Second).ValueOr(null);

    public override void Negotiate()
    {
        Tls13Result<TlsVersion> result = Handshake();
        if (result.HasError)
            throw result.Error.InnerException.Match<Exception>(
                ex => ex,
                () => new TlsException(result.Error.Message));
    }

    public override Tls13Result<TlsVersion> Handshake() => HandshakeAsync().GetAwaiter().GetResult();

    public override async Task<Tls13Result<TlsVersion>> HandshakeAsync()
    {
        if (_tlsChannel == null)
        {
            _services = _factory.CreateServices(TlsSettings);
            _tlsChannel = _factory.CreateChannel(TlsSettings, Timeout, _services);
        }

        var handshakeSettings = new ClientHelloMessage { Target = TlsSettings, Providers = _services };
        // The server name goes into SNI unless it is an address literal (RFC 6066, 3), as in the
        // classic engine.
        if (!string.IsNullOrEmpty(TlsSettings.ServerName) && !System.Net.IPAddress.TryParse(TlsSettings.ServerName, out _))
            handshakeSettings.ServerName = TlsSettings.ServerName;
        Tls13Result<TlsVersion> result = await _tlsChannel.HandshakeAsync(handshakeSettings).ConfigureAwait(false);
        _isSecure = result.HasValue;
        return result;
    }

    public override int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        if (_tlsChannel == null)
            return base.Send(buffer, offset, size, socketFlags);

        return _tlsChannel.WriteAsync(new ArraySegment<byte>(buffer, offset, size)).GetAwaiter().GetResult();
    }

    public override int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
    {
        if (_tlsChannel == null)
            return base.Receive(buffer, offset, size, socketFlags);

        return _tlsChannel.ReadAsync(new ArraySegment<byte>(buffer, offset, size)).GetAwaiter().GetResult();
    }

    public override Task<int> ReadAsync(ArraySegment<byte> buffer) => _tlsChannel != null ? _tlsChannel.ReadAsync(buffer) : base.ReadAsync(buffer);

    public override Task<int> WriteAsync(ArraySegment<byte> buffer) => _tlsChannel != null ? _tlsChannel.WriteAsync(buffer) : base.WriteAsync(buffer);

    /// <summary>
    /// Sends the close-notify and ends the sending side.
    /// </summary>
    public override Task FlushAsync() => _tlsChannel != null ? _tlsChannel.FlushAsync() : base.FlushAsync();

    public override void Close()
    {
        if (_tlsChannel != null)
            _tlsChannel.Dispose();
        else
            base.Close();
    }

    public override ValueTask DisposeAsync() => _tlsChannel != null ? _tlsChannel.DisposeAsync() : base.DisposeAsync();
}
