using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.TlsProxy.Util;
using Xunit;

/// <summary>
/// The TLS 1.0-1.2 cores driven on loopback sockets, below TlsSocket (whose component key check
/// always refuses): a client ClassicTlsCore against a server core, certificates made by CertificateFactory.
/// </summary>
public class ClassicTlsTests
{
    private static CertificateChain MakeCertificate(string hostName)
    {
        CertificateInfo info = CertificateFactory.GenerateCertificate("CN=" + hostName, Priority.Ecdsa, 256, default, 12, hostName, out _);
        return new CertificateChain(info);
    }

    /// <summary>
    /// Connects two loopback sockets, runs the server core's and the client core's handshakes at
    /// once and gives both cores (the client's error, if any, is rethrown after both sockets are
    /// closed). A server owner lends the core its settings, as its own core would have them.
    /// </summary>
    private static (ClassicTlsCore Client, ClassicTlsCore Server, Exception ServerError) Negotiate(
        Action<ConnectionTarget> client, Action<ConnectionTarget> server, RequestTarget serverOwner = null)
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        clientSocket.Connect(listener.LocalEndPoint);
        Socket accepted = listener.Accept();

        var serverCore = new ClassicTlsCore(new SocketTransport2(accepted)) { Owner = serverOwner, Timeout = 5000 };
        if (serverOwner != null)
            serverCore.TlsSettings = serverOwner.GetTlsSettings();
        serverCore.TlsSettings.ConnectionEnd = TlsConnectionEnd.Server;
        server(serverCore.TlsSettings);
        var clientCore = new ClassicTlsCore(new SocketTransport2(clientSocket)) { Timeout = 5000 };
        client(clientCore.TlsSettings);

        Task serverTask = Task.Run(() => serverCore.Negotiate());
        try
        {
            clientCore.Negotiate();
        }
        catch
        {
            Close(clientCore, serverCore);
            throw;
        }
        finally
        {
            if (Task.WaitAny(new[] { serverTask }, 5000) < 0)
                throw new TimeoutException("The server handshake did not end.");
        }
        return (clientCore, serverCore, serverTask.Exception?.InnerException);
    }

    private static void Close(ClassicTlsCore client, ClassicTlsCore server)
    {
        client.Socket?.Close();
        server.Socket?.Close();
    }

    [Fact]
    public void Tls12EcdheAesGcmCarriesBytesBothWays()
    {
        CertificateChain certificate = MakeCertificate("localhost");
        var (client, server, error) = Negotiate(
            c =>
            {
                c.ServerName = "localhost";
                c.CertificateValidator = new RuleBasedCertificateValidator(null, CertValidationOptions.AcceptAll);
            },
            s => s.Listener = certificate);
        try
        {
            Assert.Null(error);
            Assert.True(client.IsSecure && server.IsSecure);
            Assert.Equal(TlsProtocolVersion.Tls12, client.Cipher.Protocol);
            Assert.Equal(TlsKeyExchangeAlgorithm.ECDHE, client.Cipher.KeyExchangeAlgorithm);
            Assert.Equal(TlsBulkCipherMode.GCM, client.Cipher.CipherMode);
            Assert.Equal(client.Cipher.CipherSuiteId, server.Cipher.CipherSuiteId);
            Assert.Equal(certificate.Leaf.Thumbprint, client.BytesReceived.Leaf.Thumbprint);

            client.Send(Encoding.ASCII.GetBytes("ping"));
            var buffer = new byte[16];
            Assert.Equal("ping", Encoding.ASCII.GetString(buffer, 0, server.Receive(buffer)));
            server.Send(Encoding.ASCII.GetBytes("pong!"));
            Assert.Equal("pong!", Encoding.ASCII.GetString(buffer, 0, client.Receive(buffer)));
        }
        finally
        {
            Close(client, server);
        }
    }

    [Fact]
    public void VersionRulesTls10CbcWorksAndAVersionNotAllowedIsRefused()
    {
        CertificateChain certificate = MakeCertificate("localhost");
        Action<ConnectionTarget> acceptAll = c => c.CertificateValidator = new RuleBasedCertificateValidator(null, CertValidationOptions.AcceptAll);

        // TLS 1.0 with a CBC suite: each record's IV is the last cipher block of the one before.
        var (client, server, error) = Negotiate(
            c => { acceptAll(c); c.AllowedVersions = TlsVersion.TLS10; c.AllowedSuites = TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA; },
            s => { s.Listener = certificate; s.AllowedVersions = TlsVersion.TLS10 | TlsVersion.TLS11 | TlsVersion.TLS12; });
        try
        {
            Assert.Null(error);
            Assert.Equal(TlsProtocolVersion.Tls10, server.Cipher.Protocol);
            Assert.Equal(TlsBulkCipherMode.CBC, client.Cipher.CipherMode);
            var buffer = new byte[64];
            for (int i = 0; i < 2; i++)
            {
                client.Send(Encoding.ASCII.GetBytes("record number " + i));
                // No explicit IV in TLS 1.0: 15 bytes + 20 of MAC + 13 of padding make 48, not 64.
                var header = new byte[5];
                Assert.Equal(5, server.Socket.Receive(header, SocketFlags.Peek));
                Assert.Equal(48, (header[3] << 8) | header[4]);
                Assert.Equal("record number " + i, Encoding.ASCII.GetString(buffer, 0, server.Receive(buffer)));
            }
        }
        finally
        {
            Close(client, server);
        }

        // A TLS 1.0-only client meets a TLS 1.2-only server: refused with a protocol_version alert.
        var refusal = Assert.Throws<TlsException>(() => Negotiate(
            c => { acceptAll(c); c.AllowedVersions = TlsVersion.TLS10; },
            s => { s.Listener = certificate; s.AllowedVersions = TlsVersion.TLS12; }));
        Assert.Equal(AlertDescription3.ProtocolVersion, refusal.Alert.Description);
    }

    [Fact]
    public void ServerPicksTheCertificateChosenForTheSniName()
    {
        CertificateChain fallback = MakeCertificate("default.test");
        CertificateChain chosen = MakeCertificate("b.test");
        // Only the socket's settings and ClientHelloReceived event are used; it never negotiates.
        using var owner = new RequestTarget(new SocketTransport2());
        string askedFor = null;
        owner.ClientHelloReceived += (sender, e) =>
        {
            askedFor = e.ServerName;
            if (e.ServerName == "b.test")
                e.SelectCertificates(new[] { chosen });
        };

        var (client, server, error) = Negotiate(
            c => { c.ServerName = "b.test"; c.CertificateValidator = new RuleBasedCertificateValidator(null, CertValidationOptions.AcceptAll); },
            s => s.Listener = fallback,
            owner);
        try
        {
            Assert.Null(error);
            Assert.Equal("b.test", askedFor);
            Assert.Equal(chosen.Leaf.Thumbprint, client.BytesReceived.Leaf.Thumbprint);
            Assert.Equal("b.test", server.ServerName);
        }
        finally
        {
            Close(client, server);
        }
    }

    [Fact]
    public void ClientRefusesAnUntrustedSelfSignedCertificateUnlessOptionsAcceptIt()
    {
        CertificateChain certificate = MakeCertificate("localhost");
        var refusal = Assert.Throws<TlsException>(() => Negotiate(
            c => { c.ServerName = "localhost"; c.CertificateValidator = new RuleBasedCertificateValidator(null, CertValidationOptions.None); },
            s => s.Listener = certificate));
        Assert.Equal(AlertDescription3.UnknownCa, refusal.Alert.Description);

        // Without a validator the chain must still validate, so the default refuses as well.
        Assert.Throws<TlsException>(() => Negotiate(c => c.ServerName = "localhost", s => s.Listener = certificate));

        var (client, server, error) = Negotiate(
            c => { c.ServerName = "localhost"; c.CertificateValidator = new RuleBasedCertificateValidator(null, CertValidationOptions.AcceptAll); },
            s => s.Listener = certificate);
        Assert.Null(error);
        Assert.True(client.IsSecure);
        Close(client, server);
    }
}
