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

    [Fact]
    public void ClientCoreAndServerCoreExchangeBytes()
    {
        CertificateChain chain = LoopbackRun.LocalhostChain();

        var pair = LoopbackRun.ConnectedPair();
        using var clientSocket = pair.Client;
        using var serverSocket = pair.Server;

        ChannelContext server = CreateCore(serverSocket, new ConnectionTarget { ConnectionEnd = TlsConnectionEnd.Server, Certificates = new[] { chain } });
        ChannelContext client = CreateCore(clientSocket, new ConnectionTarget { ServerName = "localhost", CertificateValidator = CertificateRules.AcceptPolicyInstance });

        Task<Tls13Result<TlsVersion>> serverHandshake = Task.Run(() => server.Handshake());
        Tls13Result<TlsVersion> clientResult = client.Handshake();
        Assert.True(serverHandshake.Wait(TimeSpan.FromSeconds(10)));
        Assert.True(clientResult.HasValue);
        Assert.True(serverHandshake.Result.HasValue);
        Assert.True(client.IsSecure && server.IsSecure);

        var buffer = new byte[64];
        client.Send(Encoding.ASCII.GetBytes("ping"), 0, 4, SocketFlags.None);
        Assert.Equal("ping", Encoding.ASCII.GetString(buffer, 0, server.Receive(buffer, 0, buffer.Length, SocketFlags.None)));
        server.Send(Encoding.ASCII.GetBytes("pong!"), 0, 5, SocketFlags.None);
        Assert.Equal("pong!", Encoding.ASCII.GetString(buffer, 0, client.Receive(buffer, 0, buffer.Length, SocketFlags.None)));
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
