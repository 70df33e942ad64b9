/*
 * Holds one Certificate handshake message: a byte segment and a segment of certificate entries.
 * Its accessors call EnsureNotDisposed before returning these. The body length is 1 + data length
 * + 3 + the total length of the entries, so 0 data bytes and 500 entry bytes give 504. Accept
 * passes the message to a Certificate2 visitor's ProcessMessage and returns its result. ToString
 * renders the message through HandshakeMessageWriter.SerializeCertificate.
 */
using System;

/// <summary>
/// Zpráva handshake s certifikáty.
/// </summary>
internal class CertificateMessage2 : HandshakeMessage3
{
    [SensitiveData]
    private ByteSegment<byte> _certificateData;

    [SensitiveData]
    private ByteSegment<CertificateEntry> _certificateEntries;

    public const string MessageName = "Certificate";

    public CertificateMessage2(MessageHeader header, ByteSegment<byte> certificateData, ByteSegment<CertificateEntry> certificateEntries) : base(header)
    {
        // A null header is allowed, and the second constructor passes one. A non-null header must
        // carry the Certificate type, or ArgumentException is thrown before any field is set.
        if (header != null && header.MessageType != HandshakeType2.Certificate)
            throw new ArgumentException("header");

        _certificateData = certificateData;
        _certificateEntries = certificateEntries;
    }

    public CertificateMessage2(ByteSegment<byte> certificateData, ByteSegment<CertificateEntry> certificateEntries) : this((MessageHeader)null, certificateData, certificateEntries)
    {
    }

    public ByteSegment<byte> CertificateData
    {
        get
        {
            EnsureNotDisposed();
            return _certificateData;
        }
    }

    public ByteSegment<CertificateEntry> CertificateEntries
    {
        get
        {
            EnsureNotDisposed();
            return _certificateEntries;
        }
    }

    /// <inheritdoc />
    protected override int GetBodyLength() => 1 + CertificateData.Length + 3 + MessageExtensions.GetTotalLength(CertificateEntries);

    /// <inheritdoc />
    protected override HandshakeType2 GetMessageType() => HandshakeType2.Certificate;

    /// <inheritdoc />
    public override string GetName()
    {
        EnsureNotDisposed();
        return MessageName;
    }

    /// <inheritdoc />
    protected override Tls13Result<NextState> Accept(Certificate2 visitor) => visitor.ProcessMessage(this);

    public override string ToString() => HandshakeMessageWriter.SerializeCertificate(this, new CodeWriter()).ToString();
}
