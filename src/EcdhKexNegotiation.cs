/*
 * Performs the client side of an elliptic-curve Diffie-Hellman key exchange in an SSH session. It
 * generates a temporary key pair on the configured curve, sends its public point, reads the
 * server's reply and derives the shared secret. The exchange hash covers both version strings,
 * both KEXINIT payloads, the host key blob and both public points, in that order. The server's
 * signature over that hash is then checked.
 */
using System.IO;

using Rebex;
using Rebex.Security.Cryptography;

internal class EcdhKexNegotiation : KexNegotiation
{
    private readonly string curve;
    private readonly HashingAlgorithmId _hashAlgorithm;
    private readonly int keySize;

    public EcdhKexNegotiation(string hostKeyAlgorithm, string curve, HashingAlgorithmId hashAlgorithm, int keySize)
        : base(hostKeyAlgorithm)
    {
        this.curve = curve;
        _hashAlgorithm = hashAlgorithm;
        this.keySize = keySize;
    }

    public override void Exchange(ISshSession context, byte[] clientVersion, byte[] serverVersion, byte[] clientKexInit, byte[] serverKexInit, out ISignatureFormatter2 hash, out byte[] exchangeHash, out KeyBlob hostKey)
    {
        byte[] signature, K_S, q_c, q_s;
        byte[] shared_secret_rand;

        context.Trace(LogLevel.Debug, "Negotiating key.");

        using (var kexAlg = new AsymmetricKeyAlgorithm())
        {
            // The temporary key exists only inside this using block, so the shared secret has to
            // be derived before the block ends and the key is disposed.
            kexAlg.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, curve, 0);
            q_c = kexAlg.GetRawPublicKey();

            // write message
            var message1 = new KexDhInitMessage(q_c);

            // send client public key
            context.WritePacket(message1, true);

            // read response 
            var response = context.ReadPacket(ExchangeDataKind.KexReply);

            var message2 = new KexEcdhReplyMessage(response, 0, response.Length, TextEncodings.Default);
            K_S = message2.GetHostKeyBlob();
            q_s = message2.GetServerPublicValue();
            signature = message2.GetSignature();

            // perform Diffie-Hellman     
            shared_secret_rand = ByteArrayHelper.ToMpint(kexAlg.GetSharedSecret(q_s));

            // The formatter is built from the mpint-encoded shared secret and the negotiated hash
            // algorithm. The same object is returned to the caller through the hash out parameter
            // and also computes the exchange hash below.
            hash = new HostKeySignatureFormatter(_hashAlgorithm, shared_secret_rand);
        }

        CheckSession(context);

        // calculate hash
        var ms = new MemoryStream();
        HashAppend(ms, clientVersion);
        HashAppend(ms, serverVersion);
        HashAppend(ms, clientKexInit);
        HashAppend(ms, serverKexInit);
        HashAppend(ms, K_S);
        HashAppend(ms, q_c);
        HashAppend(ms, q_s);

        exchangeHash = hash.ComputeHash(ms.ToArray(), null);

        // verify key
        VerifySignature(K_S, exchangeHash, signature, out hostKey);
    }
}
