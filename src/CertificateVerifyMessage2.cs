/*
 * Holds a CertificateVerify handshake message: a signature scheme and a non-empty signature. Both
 * are validated at construction and then read through disposal-checked accessors. The body length
 * is 4 plus the signature length, so a 256-byte signature gives 260. Accept and ToString route the
 * message to the Certificate2 visitor and to HandshakeMessageWriter.
 */
using System;

/// <summary>
/// Zpráva handshake s podpisem ověřujícím certifikát.
/// </summary>
internal class CertificateVerifyMessage2 : HandshakeMessage3
{
    public const string MessageName = "CertificateVerify";

    private readonly SignatureScheme3 _algorithm;

    [SensitiveData]
    private ByteSegment<byte> _signature;

    public CertificateVerifyMessage2(MessageHeader header, SignatureScheme3 algorithm, ByteSegment<byte> signature) : base(header)
    {
        if (header != null && header.MessageType != HandshakeType2.CertificateVerify)
            throw new ArgumentException("header");
        // An empty signature is rejected here, before the scheme is checked.
        if (signature.IsEmpty)
            throw new ArgumentException("signature");

        // TlsHelpers.CheckSignatureScheme validates the scheme before it is stored. The field is
        // readonly, so it cannot change afterwards.
        TlsHelpers.CheckSignatureScheme(algorithm);
        _algorithm = algorithm;
        _signature = signature;
    }

    public CertificateVerifyMessage2(SignatureScheme3 algorithm, ByteSegment<byte> signature) : this((MessageHeader)null, algorithm, signature)
    {
    }

    public SignatureScheme3 Algorithm
    {
        get
        {
            EnsureNotDisposed();
            return _algorithm;
        }
    }

    public ByteSegment<byte> Signature
    {
        get
        {
            EnsureNotDisposed();
            return _signature;
        }
    }

    /// <inheritdoc />
    public override string GetName() => MessageName;

    public override string ToString() => HandshakeMessageWriter.SerializeCertificateVerify(this, new CodeWriter()).ToString();

    /// <inheritdoc />
    protected override int GetBodyLength() => 4 + Signature.Length;

    /// <inheritdoc />
    protected override HandshakeType2 GetMessageType() => HandshakeType2.CertificateVerify;

    /// <inheritdoc />
    protected override Tls13Result<NextState> Accept(Certificate2 visitor) => visitor.ProcessMessage(this);
}
