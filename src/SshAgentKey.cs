/*
 * Represents one key listed by the agent. It keeps the key blob and comment from the listing, plus
 * the client that produced it, and signs by sending a sign request back through that client. The
 * signature flags are picked from the requested algorithm name, and the agent's reply is returned
 * as is, or passed through KexNegotiation.hme when unwrapping is asked for.
 */
using System;
using Rebex.Net;

internal sealed class SshAgentKey : AgentIdentity
{
    private readonly SshAgentClientBase client;

    private readonly KeyBlob keyBlob;

    private string comment;

    public bool IsAvailable => true;

    public string Comment
    {
        get
        {
            return comment;
        }
        private set
        {
            comment = value;
        }
    }

    public SshHostKeyAlgorithm KeyAlgorithm => keyBlob.KeyAlgorithm;

    public int KeySize => keyBlob.sbl;

    public CertificateInfo Certificate => null;

    public hgb Extensions => keyBlob.sbn;

    public SshAgentKey(byte[] blob, string keyComment, SshAgentClientBase agentClient)
    {
        if (agentClient == null)
        {
            throw new ArgumentNullException("sshAgentProtocolClient");
        }
        // A null comment becomes an empty string, so Comment is never null.
        Comment = ((keyComment != null) ? keyComment : string.Empty);
        client = agentClient;
        keyBlob = new KeyBlob(blob);
    }

    public byte[] SignData(byte[] data, string algorithm, bool unwrapSignature)
    {
        if (data == null)
        {
            throw new ArgumentNullException("data");
        }
        AgentKind flags = GetSignatureFlags(algorithm);
        ByteSegment<byte> signature = client.Sign(this, (ByteSegment<byte>)data, flags);
        byte[] array = signature.ogg();
        if (!unwrapSignature)
        {
            return array;
        }
        return KexNegotiation.hme(array);
    }

    public byte[] GetPublicKey()
    {
        return keyBlob.cyg();
    }

    public byte[] GetEncodedKey(string format)
    {
        return keyBlob.cyh(format);
    }

    private static AgentKind GetSignatureFlags(string algorithm)
    {
        // ssh-rsa and ssh-dss map to rui, the two SHA-256 RSA names to ruj, rsa-sha2-512 to ruk,
        // and any other name, null included, to ruh, which is also Sign's default.
        if (algorithm != "ssh-rsa" && algorithm != "ssh-dss")
        {
            if (!(algorithm == "ssh-rsa-sha256@ssh.com") && algorithm != "rsa-sha2-256")
            {
                if (algorithm == "rsa-sha2-512")
                {
                    return AgentKind.ruk;
                }
                return AgentKind.ruh;
            }
            return AgentKind.ruj;
        }
        return AgentKind.rui;
    }
}
