/*
 * Models the signature_algorithms and signature_algorithms_cert extensions, which share one
 * layout: a list of two-byte signature scheme codes. An instance is built either from a non-null
 * segment of schemes, with the extension type limited to those two, or by parsing raw bytes.
 * Parsing reads an outer two-byte length of at least 4, then an inner byte count that must be even
 * and at least 2. It then reads half that many schemes and fails if data is left over.
 * ComputeDataLength caches the inner and outer lengths that WriteData writes, so it must run
 * first.
 */
using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class SignatureAlgorithmsExtension : HandshakeExtension, IEquatable<SignatureAlgorithmsExtension>
{
    [SensitiveData]
    private ByteSegment<SignatureScheme3> _supportedSignatureAlgorithms;
    private ushort _supportedSignatureAlgorithmsByteCount;
    private ushort _ContentLength;

    public SignatureAlgorithmsExtension(ExtensionType extensionType, ByteSegment<SignatureScheme3> supportedSignatureAlgorithms, HandshakeType2 destinationHandshakeType)
        : base(extensionType, destinationHandshakeType)
    {
        // Only the two signature algorithm extension types are allowed, because both use this body
        // format.
        switch ((ushort)extensionType)
        {
            case (ushort)(ExtensionType.SignatureAlgorithms):
            case (ushort)(ExtensionType.SignatureAlgorithmsCert):
                break;
            default:
                throw new ArgumentException("extensionType");
        }

        if (supportedSignatureAlgorithms.IsNull)
            throw new ArgumentNullException("supportedSignatureAlgorithms");

        _supportedSignatureAlgorithms = supportedSignatureAlgorithms;
    }

    public SignatureAlgorithmsExtension(ExtensionType extensionType, ByteSegment<byte> rawValue, HandshakeType2 destinationHandshakeType)
        : base(extensionType, rawValue, destinationHandshakeType)
    {
        FromRawValue();
    }

    public ByteSegment<SignatureScheme3> SupportedSignatureAlgorithms => _supportedSignatureAlgorithms;

    private void FromRawValue()
    {
        using var reader = BufferPool2.Shared.Rent(Data);
        // Four bytes is the minimum: the inner two-byte count plus one two-byte scheme.
        if (reader.ReadUInt16() < 4)
            throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

        var length = reader.ReadUInt16();
        for (;;)
        {
            if (length < 2)
                break;

            // The upper bound, 65534, is the largest even two-byte value.
            if (length > ushort.MaxValue - 1)
                break;

            if (IsInvalidTotalBytesSupportedSignatureAlgorithmsByteCount(length))
                break;

            // Example: a byte count of 6 reads three schemes.
            var supportedSignatureAlgorithmsCount = length / 2;
            _supportedSignatureAlgorithms = (ByteSegment<SignatureScheme3>)ReaderExtensions.ReadArray(reader, ReadSignatureSchemeFunc, supportedSignatureAlgorithmsCount);
            if (!ReaderExtensions.IsAtEnd(reader))
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

            return;
        }

        throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
    }

    public bool Equals(SignatureAlgorithmsExtension other) => SupportedSignatureAlgorithms.Equals(other.SupportedSignatureAlgorithms);

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        return obj is SignatureAlgorithmsExtension && Equals((SignatureAlgorithmsExtension) obj);
    }

    public override int GetHashCode() => SupportedSignatureAlgorithms.GetHashCode();

    protected override ushort ComputeDataLength()
    {
        // Example: three schemes give 6 bytes and a content length of 8. WriteData writes these as
        // 00 08, then 00 06, then each scheme as two bytes.
        _supportedSignatureAlgorithmsByteCount = (ushort) (SupportedSignatureAlgorithms.Length * 2);
        return _ContentLength = (ushort) (_supportedSignatureAlgorithmsByteCount + 2);
    }

    protected override void WriteData(PacketWriter writer)
    {
        var supportedSignatureAlgorithms = SupportedSignatureAlgorithms;
        writer.WriteUInt16(_ContentLength);
        writer.WriteUInt16(_supportedSignatureAlgorithmsByteCount);
        foreach (var signatureScheme in supportedSignatureAlgorithms)
        {
            writer.WriteUInt16((ushort)signatureScheme);
        }
    }

    /// <summary>
    /// An odd count cannot split into two-byte schemes, so a set low bit marks it invalid.
    /// </summary>
    static bool IsInvalidTotalBytesSupportedSignatureAlgorithmsByteCount(ushort totalSupportedSignatureAlgorithmsByteCount) => (totalSupportedSignatureAlgorithmsByteCount & 1) != 0;

    static SignatureScheme3 ReadSignatureScheme(IBinaryReader reader) => (SignatureScheme3)reader.ReadUInt16();

    [SensitiveData]
    static readonly Func<IBinaryReader, SignatureScheme3> ReadSignatureSchemeFunc = ReadSignatureScheme;
}
