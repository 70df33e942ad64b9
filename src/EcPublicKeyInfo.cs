using System;
using System.IO;

/// <summary>
/// The CertificateStatus handshake message (RFC 6066, type 22): a stapled OCSP response that the
/// server sends after its certificate.
/// </summary>
internal class EcPublicKeyInfo
{
    private const byte StatusTypeOcsp = 1;

    /// <summary>
    /// The stapled OCSP response; null when the message carries another status type.
    /// </summary>
    public OcspResponse vie { get; }

    /// <summary>
    /// Reads the message body: the status type, then a 24-bit length and the DER-encoded response.
    /// </summary>
    public EcPublicKeyInfo(byte[] buffer, int offset, int length)
    {
        if (length < 4)
            throw new Rebex.Net.TlsException(AlertDescription3.DecodeError);

        if (buffer[offset] != StatusTypeOcsp)
            return;

        int responseLength = (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
        if (responseLength + 4 > length)
            throw new Rebex.Net.TlsException(AlertDescription3.DecodeError);

        vie = OcspResponse.Parse(new MemoryStream(buffer, offset + 4, responseLength, false));
    }
}
