/*
 * Performs the client side of a finite-field Diffie-Hellman key exchange in an SSH session, using
 * an Oakley group chosen by its number. It imports that group's parameters, sends its
 * mpint-encoded public value e, reads the server's reply with the host key, f and a signature, and
 * derives the shared secret. The exchange hash covers the version strings, the KEXINIT payloads,
 * the host key blob, e and f, in that order. The server's signature over that hash must verify
 * before the host key is returned.
 */
using System.IO;

using Rebex;
using Rebex.Security.Cryptography;

internal class GexKexNegotiation : KexNegotiation
{
    private readonly int group;
    private readonly HashingAlgorithmId _hashAlgId;

    public GexKexNegotiation(int group, string hostKeyAlgorithm, HashingAlgorithmId hashAlgId)
        : base(hostKeyAlgorithm)
    {
        this.group = group;
        _hashAlgId = hashAlgId;
    }

    public override void Exchange(ISshSession context, byte[] clientVersion, byte[] serverVersion,
        byte[] clientKexInit, byte[] serverKexInit,
        out ISignatureFormatter2 hash, out byte[] exchangeHash, out KeyBlob hostKey)
    {
        byte[] f, e, hostKeyBlob, signature, response, shared_secret;
        MemoryStream sb;

        context.Trace(LogLevel.Debug, "Negotiating key.");

        // create New DH algorithm
        using (var dh = new AsymmetricKeyAlgorithm())
        {
            // Generate key according to selected group
            var keygenSpec = AsymmetricKeyAlgorithm.GetOakleyGroupParameters(group);
            dh.ImportKey(keygenSpec);

            // After the import, KeySize gives the group's prime size, which is traced next to the
            // session's minimum group size for diagnostics.
            var size = dh.KeySize;
            context.Trace(LogLevel.Debug, "Using {0}-bit Diffie-Hellman prime (minimum allowed size is {1} bits).", size, context.ParsedData.MinGroupSize);

            // write message: { SSH_MSG_KEXDH_INIT, e }
            e = EncodeMpint(dh.GetRawPublicKey());
            var message1 = new KexEcdhInitMessage(e);
            context.WritePacket(message1, true);

            // read response: { SSH_MSG_KEXDH_REPLY, K_S, f, signature of H }
            response = context.ReadPacket(ExchangeDataKind.KexReply);

            var message2 = new KexDhReplyMessage(response, 0, response.Length, TextEncodings.Default);

            signature = message2.GetSignatureBlob();
            hostKeyBlob = message2.GetHostKeyBlob();
            f = message2.GetServerPublicValue();

            // calculate shared secret
            shared_secret = EncodeMpint(dh.GetSharedSecret(f));

            hash = new HostKeySignatureFormatter(_hashAlgId, shared_secret);
        }

        CheckSession(context);

        // calculate hash
        sb = new MemoryStream();
        HashAppend(sb, clientVersion);
        HashAppend(sb, serverVersion);
        HashAppend(sb, clientKexInit);
        HashAppend(sb, serverKexInit);
        HashAppend(sb, hostKeyBlob);
        // e is hashed in the same mpint-encoded bytes that were sent. The order e then f must
        // match the server's own hash computation, or signature verification will fail.
        HashAppend(sb, e);

        HashAppend(sb, f);

        exchangeHash = hash.ComputeHash(sb.ToArray(), null);

        // verify host key signature of the exchange hash
        VerifySignature(hostKeyBlob, exchangeHash, signature, out hostKey);
    }
}
