using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Security.Certificates;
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
    /// With tamper, a man in the middle hands it each record the client sends (header included)
    /// before passing it on.
    /// </summary>
    private static (ClassicTlsCore Client, ClassicTlsCore Server, Exception ServerError) Negotiate(
        Action<ConnectionTarget> client, Action<ConnectionTarget> server, RequestTarget serverOwner = null, Action<byte[]> tamper = null)
    {
        using var listener = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        listener.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        listener.Listen(2);
        var clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        clientSocket.Connect(listener.LocalEndPoint);
        Socket accepted = listener.Accept();
        if (tamper != null)
        {
            Socket toServer = clientSocket;
            clientSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            clientSocket.Connect(listener.LocalEndPoint);
            Relay(listener.Accept(), toServer, tamper);
        }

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

    /// <summary>
    /// Passes the client's records on one by one through tamper and the server's bytes back as they
    /// come; either side closing closes both.
    /// </summary>
    private static void Relay(Socket fromClient, Socket toServer, Action<byte[]> tamper)
    {
        void Pump(Action copy)
        {
            Task.Run(() =>
            {
                try { copy(); }
                catch (Exception) { }
                finally { fromClient.Close(); toServer.Close(); }
            });
        }
        Pump(() =>
        {
            var input = new NetworkStream(fromClient);
            while (true)
            {
                var record = new byte[5];
                input.ReadExactly(record, 0, 5);
                Array.Resize(ref record, 5 + (record[3] << 8 | record[4]));
                input.ReadExactly(record, 5, record.Length - 5);
                tamper(record);
                toServer.Send(record);
            }
        });
        Pump(() => new NetworkStream(toServer).CopyTo(new NetworkStream(fromClient)));
    }

    /// <summary>P_hash(secret, label + seed) of RFC 5246 5, written out apart from the code under test.</summary>
    private static byte[] PHash(HMAC hmac, byte[] labelSeed, int length)
    {
        var output = new List<byte>();
        for (byte[] a = hmac.ComputeHash(labelSeed); output.Count < length; a = hmac.ComputeHash(a))
            output.AddRange(hmac.ComputeHash(a.Concat(labelSeed).ToArray()));
        return output.Take(length).ToArray();
    }

    private static readonly Action<ConnectionTarget> AcceptAll = c => c.CertificateValidator = new RuleBasedCertificateValidator(null, CertValidationOptions.AcceptAll);

    [Fact]
    public void PrfOfTls12AndOfTls10MatchTheRfcDefinitions()
    {
        // An odd length: the TLS 1.0 halves share the middle byte.
        byte[] secret = Enumerable.Range(1, 47).Select(i => (byte)(i * 7)).ToArray();
        byte[] seed = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        byte[] labelSeed = Encoding.ASCII.GetBytes("key expansion").Concat(seed).ToArray();

        // TLS 1.2: P_SHA256 over the whole secret.
        Assert.Equal(PHash(new HMACSHA256(secret), labelSeed, 100),
            new TlsPrfDeriveBytes(SignatureHashAlgorithm.SHA256, secret, "key expansion", seed).GetBytes(100));

        // TLS 1.0/1.1: P_MD5 over the first half XOR P_SHA1 over the second (RFC 2246 5).
        byte[] md5 = PHash(new HMACMD5(secret[..24]), labelSeed, 100);
        byte[] sha1 = PHash(new HMACSHA1(secret[23..]), labelSeed, 100);
        Assert.Equal(md5.Zip(sha1, (x, y) => (byte)(x ^ y)).ToArray(),
            new TlsPrfDeriveBytes(SignatureHashAlgorithm.MD5SHA1, secret, "key expansion", seed).GetBytes(100));
    }

    [Fact]
    public void FinishedIsThePrfOfTheTranscriptAndOneThatDoesNotVerifyIsRefused()
    {
        CertificateChain certificate = MakeCertificate("localhost");
        var (client, server, error) = Negotiate(AcceptAll, s => s.Listener = certificate);
        try
        {
            Assert.Null(error);
            // The client's transcript ends with its Finished, then the server's (4 + 12 bytes each);
            // verify_data = PRF(master_secret, label, SHA-256(the messages before it))[0..11].
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
            object engine = typeof(TlsCoreBase).GetField("_engine", Private).GetValue(client);
            byte[] master = (byte[])engine.GetType().GetField("_masterSecret", Private).GetValue(engine);
            byte[] transcript = ((MemoryStream)engine.GetType().GetField("_transcript", Private).GetValue(engine)).ToArray();
            byte[] Finished(string label, int end) => new byte[] { 20, 0, 0, 12 }.Concat(
                PHash(new HMACSHA256(master), Encoding.ASCII.GetBytes(label).Concat(SHA256.HashData(transcript[..end])).ToArray(), 12)).ToArray();
            int n = transcript.Length;
            Assert.Equal(Finished("client finished", n - 32), transcript[(n - 32)..(n - 16)]);
            Assert.Equal(Finished("server finished", n - 16), transcript[(n - 16)..]);
        }
        finally
        {
            Close(client, server);
        }

        // A man in the middle renames the extended master secret extension, the last but one of the
        // ClientHello: the keys still agree but the transcripts do not, so the server refuses the
        // client's Finished and tells it why.
        var refusal = Assert.Throws<TlsException>(() => Negotiate(AcceptAll, s => s.Listener = certificate,
            tamper: r => { if (r[0] == 22 && r[5] == 1) r[^9] ^= 0x80; }));
        Assert.True(refusal.IsRemote);
        Assert.Equal(AlertDescription3.DecryptError, refusal.Alert.Description);
    }

    [Fact]
    public void AChangedApplicationRecordIsRefusedWithBadRecordMac()
    {
        CertificateChain certificate = MakeCertificate("localhost");
        // AES-GCM's tag, then the engine's own HMAC check of a CBC record: the byte flipped is the
        // explicit nonce or IV, which in CBC changes only the first byte of the data.
        foreach (TlsCipherSuite suite in new[] { TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_GCM_SHA256, TlsCipherSuite.ECDHE_ECDSA_WITH_AES_128_CBC_SHA256 })
        {
            var (client, server, error) = Negotiate(c => { AcceptAll(c); c.AllowedSuites = suite; }, s => s.Listener = certificate,
                tamper: r => { if (r[0] == 23) r[5] ^= 1; });
            try
            {
                Assert.Null(error);
                client.Send(Encoding.ASCII.GetBytes("ping"));
                var buffer = new byte[16];
                var refusal = Assert.Throws<TlsException>(() => server.Receive(buffer));
                Assert.Equal(AlertDescription3.BadRecordMac, refusal.Alert.Description);
                var told = Assert.Throws<TlsException>(() => client.Receive(buffer));
                Assert.True(told.IsRemote);
                Assert.Equal(AlertDescription3.BadRecordMac, told.Alert.Description);
            }
            finally
            {
                Close(client, server);
            }
        }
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
