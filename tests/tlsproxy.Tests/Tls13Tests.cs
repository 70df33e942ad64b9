using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Net.Tls13.Compatibility;
using Rebex.Security.Certificates;
using Xunit;

// The TLS 1.3 engine below the socket's key check: a client core and a server core (ChannelContext)
// run the handshake on a loopback connection and exchange bytes both ways.
public class Tls13Tests
{
    private static ChannelContext CreateCore(Socket socket, ConnectionTarget settings)
    {
        var factory = new HandshakeChannelFactory(new SocketChannel(socket), new SocketTransport2(socket), null, Tls13Handshake.Default);
        return new ChannelContext(factory, null) { TlsSettings = settings, Timeout = 5000 };
    }

    /// <summary>
    /// A server core serving the chain with the settings given and a client core (with no certificate
    /// unless its handler is given) run the TLS 1.3 handshake on a loopback connection.
    /// </summary>
    private static (ChannelContext Client, ChannelContext Server, Socket[] Sockets) Handshake(CertificateChain chain, ConnectionTarget serverSettings, CertificateRequestHandler clientCertificate = null)
    {
        var pair = LoopbackRun.ConnectedPair();
        serverSettings.ConnectionEnd = TlsConnectionEnd.Server;
        serverSettings.Certificates = new[] { chain };
        ChannelContext server = CreateCore(pair.Server, serverSettings);
        ChannelContext client = CreateCore(pair.Client, new ConnectionTarget { ServerName = "localhost", CertificateValidator = CertificateRules.AcceptPolicyInstance, ClientCertificateHandler = clientCertificate });

        Task<Tls13Result<TlsVersion>> serverHandshake = Task.Run(() => server.Handshake());
        Tls13Result<TlsVersion> clientResult = client.Handshake();
        Assert.True(serverHandshake.Wait(TimeSpan.FromSeconds(10)));
        Assert.True(clientResult.HasValue, clientResult.HasError ? clientResult.Error.Message : null);
        Assert.True(serverHandshake.Result.HasValue, serverHandshake.Result.HasError ? serverHandshake.Result.Error.Message : null);
        return (client, server, new[] { pair.Client, pair.Server });
    }

    [Fact]
    public void ClientCoreAndServerCoreExchangeBytes()
    {
        var (client, server, sockets) = Handshake(LoopbackRun.LocalhostChain(), new ConnectionTarget());
        using var clientSocket = sockets[0];
        using var serverSocket = sockets[1];
        Assert.True(client.IsSecure && server.IsSecure);

        var buffer = new byte[64];
        client.Send(Encoding.ASCII.GetBytes("ping"), 0, 4, SocketFlags.None);
        Assert.Equal("ping", Encoding.ASCII.GetString(buffer, 0, server.Receive(buffer, 0, buffer.Length, SocketFlags.None)));
        server.Send(Encoding.ASCII.GetBytes("pong!"), 0, 5, SocketFlags.None);
        Assert.Equal("pong!", Encoding.ASCII.GetString(buffer, 0, client.Receive(buffer, 0, buffer.Length, SocketFlags.None)));
    }

    // A server certificate of some 1,200 names is a Certificate message longer than one record: the
    // client waits for the records that complete it.
    [Fact]
    public void ACertificateMessageLongerThanOneRecordCompletesTheHandshake()
    {
        var (client, server, sockets) = Handshake(LoopbackRun.LocalhostChain(1200), new ConnectionTarget());
        using var clientSocket = sockets[0];
        using var serverSocket = sockets[1];
        Assert.True(client.IsSecure && server.IsSecure);
    }

    // A tunnel whose tlsVersions is TLS13 alone and that does not set requestClientCertificate: its
    // server asks for no client certificate, and a client without one is served.
    [Fact]
    public void ATls13OnlyServerThatAsksForNoCertificateServesAClientWithout()
    {
        var (client, server, sockets) = Handshake(LoopbackRun.LocalhostChain(), new ConnectionTarget { AllowedVersions = TlsVersion.TLS13 });
        using var clientSocket = sockets[0];
        using var serverSocket = sockets[1];
        Assert.Null(server.BytesReceived);
    }

    // A tunnel that originates TLS with outClientCertificate: its TLS 1.3 client presents that chain to
    // a server that asks for one (as a definition with requestClientCertificate does).
    [Fact]
    public void ATls13ClientPresentsTheChainOfItsClientCertificateHandler()
    {
        CertificateChain clientChain = LoopbackRun.LocalhostChain();
        var serverSettings = new ConnectionTarget { Versions = TlsVersionSet.Any, CertificateValidator = CertificateRules.AcceptPolicyInstance };
        var (client, server, sockets) = Handshake(LoopbackRun.LocalhostChain(), serverSettings, CertificateRequestHandler.FromChain(clientChain));
        using var clientSocket = sockets[0];
        using var serverSocket = sockets[1];
        Assert.Equal(clientChain.Leaf.Thumbprint, server.BytesReceived.Leaf.Thumbprint);
    }

    // The tunnel checks the version its inbound side negotiated (the socket's cipher) against the
    // definition's tlsVersions.
    [Fact]
    public void ATls13DefinitionsVersionRuleAcceptsTheTls13TheInboundSideNegotiated()
    {
        var (client, server, sockets) = Handshake(LoopbackRun.LocalhostChain(), new ConnectionTarget());
        using var clientSocket = sockets[0];
        using var serverSocket = sockets[1];
        Assert.Equal(TlsProtocolVersion.Tls13, server.Cipher.Protocol);
        Assert.True(TlsFormatHelpers.IsVersionAllowed(server.Cipher.Protocol, TlsFormatHelpers.ParseTlsVersion("TLS13")));
    }

    // A definition's certificate serves every connection of the run: disposing the socket of the
    // first leaves it usable for the next handshake.
    [Fact]
    public void ADefinitionsCertificateServesASecondHandshakeAfterTheFirstSocketIsDisposed()
    {
        CertificateChain chain = LoopbackRun.LocalhostChain();
        var first = Handshake(chain, new ConnectionTarget());
        first.Server.DisposeAsync().AsTask().Wait();
        first.Client.DisposeAsync().AsTask().Wait();
        foreach (Socket socket in first.Sockets)
            socket.Dispose();

        var (client, server, sockets) = Handshake(chain, new ConnectionTarget());
        using var clientSocket = sockets[0];
        using var serverSocket = sockets[1];
        Assert.True(server.IsSecure);
    }

    // A client that offers only TLS 1.2: the TLS 1.3 server core ends with a downgrade error that
    // carries the ClientHello, and the core the socket switches to (Tls13Core) replays it.
    [Fact]
    public void ServerCoreHandsTls12ClientOverToClassicCore()
    {
        CertificateChain chain = LoopbackRun.LocalhostChain();

        var pair = LoopbackRun.ConnectedPair();
        using var clientSocket = pair.Client;
        using var serverSocket = pair.Server;

        var settings = new ConnectionTarget { ConnectionEnd = TlsConnectionEnd.Server, Certificates = new[] { chain } };
        ChannelContext server = CreateCore(serverSocket, settings);
        var client = new ClassicTlsCore(new SocketTransport2(clientSocket))
        {
            TlsSettings = new ConnectionTarget { ServerName = "localhost", AllowedVersions = TlsVersion.TLS12, CertificateValidator = CertificateRules.AcceptPolicyInstance },
            Timeout = 5000,
        };

        Task<Tls13Result<TlsVersion>> clientHandshake = Task.Run(() => client.Handshake());
        Tls13Result<TlsVersion> serverResult = server.Handshake();
        var downgrade = Assert.IsType<Tls13DowngradeRequiredException>(serverResult.Error.Exception.GetValue());
        Assert.Equal(ProtocolVersion3.Tls12, downgrade.HandshakeOptions);

        settings.PendingClientHello = new ClientHelloState(downgrade.ClientHelloRawData, downgrade.ReplayReceivedData);
        var classic = new Tls13Core(new SocketTransport2(serverSocket)) { TlsSettings = settings, Timeout = 5000 };
        Assert.Equal(TlsVersion.TLS12, classic.Handshake().Value);
        Assert.True(clientHandshake.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(TlsVersion.TLS12, clientHandshake.Result.Value);

        var buffer = new byte[64];
        client.Send(Encoding.ASCII.GetBytes("ping"), 0, 4, SocketFlags.None);
        Assert.Equal("ping", Encoding.ASCII.GetString(buffer, 0, classic.Receive(buffer, 0, buffer.Length, SocketFlags.None)));
    }

    // A server that speaks only TLS 1.2: the TLS 1.3 client core, allowed TLS 1.2 too, offers the
    // classic suites, ends with a downgrade error that carries its ClientHello and the ServerHello,
    // and the core the socket switches to (Tls13Core) goes on from there.
    [Fact]
    public void ClientCoreHandsTls12ServerOverToClassicCore()
    {
        CertificateChain chain = LoopbackRun.LocalhostChain();

        var pair = LoopbackRun.ConnectedPair();
        using var clientSocket = pair.Client;
        using var serverSocket = pair.Server;

        var server = new ClassicTlsCore(new SocketTransport2(serverSocket))
        {
            TlsSettings = new ConnectionTarget { ConnectionEnd = TlsConnectionEnd.Server, AllowedVersions = TlsVersion.TLS12, Certificates = new[] { chain } },
            Timeout = 5000,
        };
        var settings = new ConnectionTarget { ServerName = "localhost", AllowedVersions = TlsVersion.TLS12 | TlsVersion.TLS13, CertificateValidator = CertificateRules.AcceptPolicyInstance };
        SecurityDefaults.ApplyCipherSuites(settings);
        ChannelContext client = CreateCore(clientSocket, settings);

        Task<Tls13Result<TlsVersion>> serverHandshake = Task.Run(() => server.Handshake());
        Tls13Result<TlsVersion> clientResult = client.Handshake();
        var downgrade = Assert.IsType<Tls13DowngradeRequiredException>(clientResult.Error.Exception.GetValue());
        Assert.Equal(ProtocolVersion3.Tls12, downgrade.HandshakeOptions);

        settings.PendingClientHello = new ClientHelloState(downgrade.ClientHelloRawData, downgrade.ReplayReceivedData);
        var classic = new Tls13Core(new SocketTransport2(clientSocket)) { TlsSettings = settings, Timeout = 5000 };
        Assert.Equal(TlsVersion.TLS12, classic.Handshake().Value);
        Assert.True(serverHandshake.Wait(TimeSpan.FromSeconds(10)));
        Assert.Equal(TlsVersion.TLS12, serverHandshake.Result.Value);

        var buffer = new byte[64];
        classic.Send(Encoding.ASCII.GetBytes("ping"), 0, 4, SocketFlags.None);
        Assert.Equal("ping", Encoding.ASCII.GetString(buffer, 0, server.Receive(buffer, 0, buffer.Length, SocketFlags.None)));
        server.Send(Encoding.ASCII.GetBytes("pong!"), 0, 5, SocketFlags.None);
        Assert.Equal("pong!", Encoding.ASCII.GetString(buffer, 0, classic.Receive(buffer, 0, buffer.Length, SocketFlags.None)));
    }
}
