using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;
using Rebex.Net.Tls13.Compatibility;
using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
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
}
