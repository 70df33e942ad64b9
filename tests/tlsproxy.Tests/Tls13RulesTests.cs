using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;
using Rebex.Net.Tls13.Compatibility;
using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.TlsProxy.Util;
using Rebex;
using Xunit;

// The rules the TLS 1.3 engine rests on: its key schedule against RFC 8448, a Finished that does
// not verify, and a peer that offers no TLS 1.3.
public class Tls13RulesTests
{
    private static byte[] Hex(string hex) => Convert.FromHexString(hex);

    /// <summary>The transcript as the key schedule reads it: a hash the test sets (RFC 8448 prints them).</summary>
    private sealed class FixedTranscript : HashService
    {
        public TranscriptHash Hash { get; set; }
        public FixedTranscript() => Hash = EmptyHash;
        public TranscriptHash EmptyHash => new TranscriptHash(SHA256.HashData(Array.Empty<byte>()), HashingAlgorithmId.SHA256);
        public HashingAlgorithmId HashingAlgorithmId => HashingAlgorithmId.SHA256;
        public OptionalInt HashSize => new OptionalInt(32);
        public void AppendData(ByteSegment<byte> data) => throw new NotSupportedException();
        public HashService Clone() => this;
        public void Dispose() { }
    }

    /// <summary>HKDF-Expand-Label of RFC 8446 7.1 over RFC 5869, written out apart from the code under test.</summary>
    private static byte[] ExpandLabel(byte[] secret, string label, byte[] context, int length)
    {
        byte[] fullLabel = Encoding.ASCII.GetBytes("tls13 " + label);
        byte[] info = new byte[] { (byte)(length >> 8), (byte)length, (byte)fullLabel.Length }.Concat(fullLabel).Append((byte)context.Length).Concat(context).ToArray();
        using var hmac = new HMACSHA256(secret);
        byte[] output = Array.Empty<byte>(), block = Array.Empty<byte>();
        for (byte i = 1; output.Length < length; i++)
            output = output.Concat(block = hmac.ComputeHash(block.Concat(info).Append(i).ToArray())).ToArray();
        return output[..length];
    }

    // RFC 8448 3 (Simple 1-RTT Handshake), TLS_AES_128_GCM_SHA256 over x25519: the client's
    // ephemeral key and the server's key share give the (EC)DHE secret through the engine's own
    // key agreement, then the schedule steps the client core takes.
    [Fact]
    public void KeyScheduleGivesTheRfc8448SimpleHandshakeSecrets()
    {
        var clientKey = new AsymmetricKeyAlgorithm();
        clientKey.ImportPkcs8PrivateKey(Hex("302e020100300506032b656e04220420" + "49af42ba7f7994852d713ef2784bcbcaa7911de26adc5642cb634540e7ea5005"), null);
        var keyPair = new KeyMaterial2(AsymmetricKeyAlgorithmId.ECDH, clientKey, Hex("c9828876112095fe66762bdbf7c672e156d6cc253b833df1dd69b1b04e751f0f"));
        var transcript = new FixedTranscript();
        using var schedule = new Tls13KeySchedule(new KeyFactory(), new AeadCipherSuiteRegistry());

        TrafficKeyStateBase early = schedule.DeriveEarlyDataSecrets(EndPointRole.Client,
            new HkdfSalt(HashingAlgorithmId.SHA256.GetHashSizePlaceholder()), transcript);
        Assert.Equal(Hex("33ad0a1c607ec03b09e6cd9893680ce210adf300aa1f2660e1b22e10f170f92a"), early.KeyScheduleSecrets.BaseSecret.Secret.ToArray());

        // Transcript hash of ClientHello..ServerHello.
        transcript.Hash = new TranscriptHash(Hex("860c06edc07858ee8e78f0e7428c58edd6b43f2ca3e6e95f02ed063cf0e1cad8"), HashingAlgorithmId.SHA256);
        TrafficKeyStateBase handshake = schedule.ToHandshakeSecrets(schedule.GenerateLimitedHandshakeSecrets(early, transcript, keyPair, NamedGroup2.x25519, StandardCipherSuite.TLS_AES_128_GCM_SHA256));
        Assert.Equal(Hex("1dc826e93606aa6fdc0aadc12f741b01046aa6b99f691ed221a9f0ca043fbeac"), handshake.KeyScheduleSecrets.BaseSecret.Secret.ToArray());
        Assert.Equal(Hex("b3eddb126e067f35a780b3abf45e2d8f3b1a950738f52e9600746a0e27a55a21"), handshake.KeyScheduleSecrets.ClientSecret.Value.ToArray());
        Assert.Equal(Hex("b67b7d690cc16c4e75e54213cb2d37b4e9c912bcded9105d42befd59d391ad38"), handshake.KeyScheduleSecrets.ServerSecret.Value.ToArray());

        // The application traffic secrets over a transcript hash of the test's own, against
        // Derive-Secret written out here; the master secret is RFC 8448's.
        byte[] serverFinishedHash = SHA256.HashData(Encoding.ASCII.GetBytes("ClientHello..server Finished"));
        transcript.Hash = new TranscriptHash(serverFinishedHash, HashingAlgorithmId.SHA256);
        TrafficKeyStateBase application = schedule.DeriveApplicationKeySchedule(handshake, transcript);
        byte[] master = Hex("18df06843d13a08bf2a449844c5f8a478001bc4d4c627984d5a41da8d0402919");
        Assert.Equal(master, application.KeyScheduleSecrets.BaseSecret.Secret.ToArray());
        Assert.Equal(ExpandLabel(master, "c ap traffic", serverFinishedHash, 32), application.KeyScheduleSecrets.ClientSecret.Value.ToArray());
        Assert.Equal(ExpandLabel(master, "s ap traffic", serverFinishedHash, 32), application.KeyScheduleSecrets.ServerSecret.Value.ToArray());

        // Transcript hash of ClientHello..client Finished: RFC 8448's resumption master secret.
        transcript.Hash = new TranscriptHash(Hex("209145a96ee8e2a122ff810047cc952684658d6049e86429426db87c54ad143d"), HashingAlgorithmId.SHA256);
        Assert.Equal(Hex("7df235f2031d2a051287d02b0241b0bfdaf86cc856231f2d5aba46c434ec196c"),
            schedule.DeriveApplicationSecrets(application, transcript).KeyScheduleSecrets.ApplicationSecret.Value.ToArray());
    }

    private static ChannelContext CreateCore(Socket socket, ConnectionTarget settings, EntryNodesFactory engine = null)
    {
        var factory = new HandshakeChannelFactory(new SocketChannel(socket), new SocketTransport2(socket), null, engine ?? Tls13Handshake.Default);
        return new ChannelContext(factory, null) { TlsSettings = settings, Timeout = 5000 };
    }

    /// <summary>The engine's Finished verifier, except that the verify_data it makes has its first byte changed.</summary>
    private sealed class LyingFinished : FinishedVerifierBase, HeartbeatSender
    {
        private readonly FinishedVerifier _real = new FinishedVerifier(new HashServiceFactory());
        private static ByteSegment<byte> Spoil(ByteSegment<byte> data) { byte[] bytes = data.ToArray(); bytes[0] ^= 1; return bytes; }
        public ByteSegment<byte> CalculateClientVerifyData(Secret baseKey, TranscriptHash hash, HashingAlgorithmId id) => Spoil(_real.CalculateClientVerifyData(baseKey, hash, id));
        public ByteSegment<byte> CalculateServerVerifyData(Secret baseKey, TranscriptHash hash, HashingAlgorithmId id) => Spoil(_real.CalculateServerVerifyData(baseKey, hash, id));
        public bool VerifyServerData(Secret baseKey, TranscriptHash hash, ByteSegment<byte> data, HashingAlgorithmId id) => _real.VerifyServerData(baseKey, hash, data, id);
        public bool VerifyClientData(Secret baseKey, TranscriptHash hash, ByteSegment<byte> data, HashingAlgorithmId id) => _real.VerifyClientData(baseKey, hash, data, id);
        public void Dispose() { }
    }

    /// <summary>The engine's error carrying the alert: a failed handshake ends with its handshake error, the alert on the error inside.</summary>
    private static TlsException AlertOf(Exception error) => Assert.IsType<Tls13Exception>(error is Tls13HandshakeException ? error.InnerException : error);

    // One side sends a Finished whose verify_data is off by a bit: the other side's own verifier
    // refuses it with decrypt_error and tells the liar so. The server's Finished is refused by the
    // client's handshake; the client's ends its handshake with its Finished, so it hears of the
    // server's refusal at its next read.
    [Fact]
    public void AFinishedThatDoesNotVerifyIsRefusedWithDecryptError()
    {
        CertificateChain chain = LoopbackRun.LocalhostChain();
        var liar = new Tls13Handshake(new StateFactory(new ProviderSet { Sessions = OptionalFactory.Some<FinishedVerifierBase>(new LyingFinished()), Heartbeats = OptionalFactory.Some<HeartbeatSender>(new LyingFinished()) }));

        foreach (bool serverLies in new[] { true, false })
        {
            var (clientSocket, serverSocket) = LoopbackRun.ConnectedPair();
            using (clientSocket)
            using (serverSocket)
            {
                ChannelContext server = CreateCore(serverSocket, new ConnectionTarget { ConnectionEnd = TlsConnectionEnd.Server, Certificates = new[] { chain } }, serverLies ? liar : null);
                ChannelContext client = CreateCore(clientSocket, new ConnectionTarget { ServerName = "localhost", CertificateValidator = CertificateRules.AcceptPolicyInstance }, serverLies ? null : liar);

                Task<Tls13Result<TlsVersion>> serverHandshake = Task.Run(() => server.Handshake());
                Exception clientError = Xunit.Record.Exception(() =>
                {
                    client.Handshake();
                    client.Receive(new byte[16], 0, 16, SocketFlags.None);
                });
                Assert.True(Task.WaitAny(new[] { serverHandshake }, 10000) == 0);
                TlsException refusal = AlertOf(serverLies ? clientError : serverHandshake.Exception?.InnerException);
                TlsException told = AlertOf(serverLies ? serverHandshake.Exception?.InnerException : clientError);
                Assert.Equal(AlertDescription3.DecryptError, refusal.Alert.Description);
                Assert.False(refusal.IsRemote);
                Assert.Equal(AlertDescription3.DecryptError, told.Alert.Description);
                Assert.True(told.IsRemote);
            }
        }
    }

    // A client core that allows only TLS 1.3 offers only TLS 1.3 suites; a classic server core that
    // allows only TLS 1.2 shares none, refuses with handshake_failure, and the client ends at once
    // with the engine's handshake error carrying that alert.
    [Fact]
    public void ATls13OnlyClientFailsAgainstATls12OnlyServer()
    {
        var (clientSocket, serverSocket) = LoopbackRun.ConnectedPair();
        using (clientSocket)
        using (serverSocket)
        {
            CertificateInfo info = CertificateFactory.GenerateCertificate("CN=localhost", Priority.Ecdsa, 256, default, 12, "localhost", out _);
            var server = new ClassicTlsCore(new SocketTransport2(serverSocket)) { Timeout = 5000 };
            server.TlsSettings.ConnectionEnd = TlsConnectionEnd.Server;
            server.TlsSettings.AllowedVersions = TlsVersion.TLS12;
            server.TlsSettings.Listener = new CertificateChain(info);
            ChannelContext client = CreateCore(clientSocket, new ConnectionTarget { ServerName = "localhost", AllowedVersions = TlsVersion.TLS13, CertificateValidator = CertificateRules.AcceptPolicyInstance });

            Task serverHandshake = Task.Run(() => server.Negotiate());
            Task clientHandshake = Task.Run(() => client.Handshake());
            Assert.True(Task.WaitAll(new[] { serverHandshake, clientHandshake }.Select(t => t.ContinueWith(_ => { })).ToArray(), 10000));
            TlsException failure = AlertOf(clientHandshake.Exception?.InnerException);
            Assert.True(failure.IsRemote);
            Assert.Equal(AlertDescription3.HandshakeFailure, failure.Alert.Description);
            Assert.Equal("No cipher suite in common with the client.", serverHandshake.Exception?.InnerException.Message);
        }
    }
}
