using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Util;
using Xunit;

/// <summary>
/// The rules a running tunnel applies below the outbound connection: HTTP header rewriting, the
/// choice of tunnel definition by server name, the service memory endpoint and the SMTPE upgrade.
/// </summary>
[Collection("Program")]
public class ProxyRulesTests
{
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(5);

    [Fact]
    public async Task InboundHttpRequestIsRewrittenAsConfiguredAndForgedHeadersAreDropped()
    {
        var tunnel = Tunnel("http", Protocol.HTTP, null);
        tunnel.HttpHostOverride = "backend.example";
        tunnel.Http_X_Real_Ip = true;
        tunnel.Http_X_Forwarded_For = true;
        tunnel.Http_X_Ssl_Cert = HttpHeaderFormat.Base64;
        ProxyEndpoint2 definition = TunnelBindingBuilder.CreateTunnelBindings(tunnel, 0, false, null).Single();

        // The proxy listens on 127.0.0.2 and the client comes from 127.0.0.1, so the client's
        // address differs from the proxy's own.
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));
        listener.Listen(1);
        using var client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        client.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        client.Connect(listener.LocalEndPoint);
        using Socket accepted = listener.Accept();

        // The inbound side as TunnelFactory and Tunnel build it for an HTTP tunnel.
        var inbound = new ProxyRequest("inbound", new RequestTarget(accepted), 4096);
        ((IRecordWriter)inbound).Initialize(new ResponseChannel(false, 5000), definition);

        client.Send(Encoding.ASCII.GetBytes(
            "GET / HTTP/1.1\r\nHost: proxy.example\r\nX-Real-IP: 192.0.2.9\r\nX-SSL-Cert: forged\r\nAccept: */*\r\n\r\n"));
        int read = await inbound.ReadAsync().WaitAsync(Limit);

        // Host, X-Real-IP and X-SSL-Cert replace the client's own in place; X-Forwarded-For, which
        // the client did not send, is added before the blank line. A plain inbound side has no
        // client certificate, so X-SSL-Cert goes out empty.
        Assert.Equal(
            "GET / HTTP/1.1\r\nHost: backend.example\r\nX-Real-IP: 127.0.0.1\r\nX-SSL-CERT: \r\nAccept: */*\r\n" +
            "X-Forwarded-For: 127.0.0.1\r\n\r\n",
            Encoding.ASCII.GetString(inbound.Buffer.Array, 0, read));

        // The next request on the connection carries none of them: each is added again, once.
        client.Send(Encoding.ASCII.GetBytes("GET /next HTTP/1.1\r\n\r\n"));
        read = await inbound.ReadAsync().WaitAsync(Limit);
        Assert.Equal(
            "GET /next HTTP/1.1\r\nHost: backend.example\r\nX-Real-IP: 127.0.0.1\r\nX-Forwarded-For: 127.0.0.1\r\n" +
            "X-SSL-CERT: \r\n\r\n",
            Encoding.ASCII.GetString(inbound.Buffer.Array, 0, read));
    }

    [Fact]
    public void CertificateHeaderValueTakesTheConfiguredFormat()
    {
        using var rsa = System.Security.Cryptography.RSA.Create(2048);
        var request = new System.Security.Cryptography.X509Certificates.CertificateRequest(
            "CN=client.example", rsa, System.Security.Cryptography.HashAlgorithmName.SHA256, System.Security.Cryptography.RSASignaturePadding.Pkcs1);
        using var x509 = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        byte[] der = x509.RawData;
        var certificate = new CertificateInfo(x509);

        Assert.Equal(Convert.ToBase64String(der), certificate.FormatAs(HttpHeaderFormat.Base64));
        Assert.Equal(Convert.ToHexString(der), certificate.FormatAs(HttpHeaderFormat.Base16));
        Assert.Equal(System.Web.HttpUtility.UrlEncode(der), certificate.FormatAs(HttpHeaderFormat.UrlEncoded));
        Assert.Throws<InvalidOperationException>(() => certificate.FormatAs(HttpHeaderFormat.None));
    }

    [Fact]
    public void ServerNameChoosesTheDefinitionThenTheCatchAllThenTheOneWithoutNames()
    {
        var group = Group(Tunnel("a", Protocol.TLS, "a.example"), Tunnel("b", Protocol.TLS, "b.example, c.example"));
        Assert.Equal("a", group.GetDefinition("a.example").ShortName);
        Assert.Equal("b", group.GetDefinition("c.example").ShortName);
        Assert.Null(group.GetDefinition("other.example"));
        Assert.Null(group.GetDefinition(null));

        group = Group(Tunnel("a", Protocol.TLS, "a.example"), Tunnel("any", Protocol.TLS, "*"));
        Assert.Equal("a", group.GetDefinition("a.example").ShortName);
        Assert.Equal("any", group.GetDefinition("other.example").ShortName);
        Assert.Equal("any", group.GetDefinition(null).ShortName);

        // A tunnel without server names takes every name; it cannot share its endpoint.
        group = Group(Tunnel("only", Protocol.TLS, null));
        Assert.Equal("only", group.GetDefinition("x.example").ShortName);
        Assert.Equal("only", group.GetDefinition(null).ShortName);
    }

    [Fact]
    public void ServiceMemoryEndPointAnswersWithTheMemoryReportAndCloses()
    {
        int port = LoopbackRun.FreePort();
        LoopbackRun.RunAndConnect($"globals:\n  serviceMemoryEndPoint: 127.0.0.1:{port}\n", port, Limit, client =>
        {
            using var reader = new StreamReader(new NetworkStream(client), Encoding.ASCII);
            Assert.StartsWith("Managed memory: ", reader.ReadLine());
            Assert.StartsWith("Working set: ", reader.ReadLine());
            Assert.Equal("Tunnels: 1", reader.ReadLine());
            // The one tunnel is this connection, listed with the client's own endpoint.
            Assert.Contains(" " + client.LocalEndPoint + " ", reader.ReadLine());

            // Once the client has nothing more to say, the proxy closes the connection.
            client.Shutdown(SocketShutdown.Send);
            Assert.Equal("", reader.ReadToEnd());
        });
    }

    [Fact]
    public async Task SmtpeSendsEhloThenStartTlsAndNegotiatesOnlyAfter220()
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(1);
        using var proxySide = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        proxySide.Connect(listener.LocalEndPoint);
        using Socket server = listener.Accept();
        server.ReceiveTimeout = (int)Limit.TotalMilliseconds;
        var fromProxy = new StreamReader(new NetworkStream(server), Encoding.ASCII);

        // The outbound side of an SMTPE tunnel over a socket that is already connected.
        var outbound = new SmtpProxySession("outbound", new TlsSocket(proxySide), 1024);
        Task<int> start = outbound.ReadAsync();

        server.Send(Encoding.ASCII.GetBytes("220 mail.example ESMTP\r\n"));
        Assert.Equal("EHLO Secure-Mail-Relay", fromProxy.ReadLine());
        server.Send(Encoding.ASCII.GetBytes("250-mail.example\r\n250 STARTTLS\r\n"));
        Assert.Equal("STARTTLS", fromProxy.ReadLine());
        await Task.WhenAny(start, Task.Delay(200));
        Assert.False(start.IsCompleted, "the session went on before the server's 220");

        // On 220 the session starts TLS, which the component key check refuses.
        server.Send(Encoding.ASCII.GetBytes("220 go ahead\r\n"));
        var refusal = await Assert.ThrowsAnyAsync<Exception>(() => start.WaitAsync(Limit));
        Assert.Contains("No verified licence key", refusal.Message);
    }

    private static TunnelGroup Group(params TlsProxyConfiguration.Tunnel[] tunnels)
    {
        var definitions = tunnels.SelectMany(t => TunnelBindingBuilder.CreateTunnelBindings(t, 0, false, null)).ToList();
        TunnelGroup group = TunnelBindingBuilder.GetTunnelGroups(definitions).Single();
        // The listener activates its group before it serves ClientHellos.
        group.Activate();
        return group;
    }

    private static TlsProxyConfiguration.Tunnel Tunnel(string name, Protocol protocol, string serverNames)
    {
        var t = new TlsProxyConfiguration.Tunnel { Name = name, ServerNames = serverNames };
        t.In.Address = "127.0.0.1";
        t.In.PortValue = 7443;
        t.In.Protocol = protocol;
        t.Out.Address = "backend.example";
        t.Out.PortValue = 443;
        return t;
    }
}
