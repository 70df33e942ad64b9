using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Reads a CertificateVerify message body (RFC 8446, 4.4.3): the signature scheme, then the
/// signature with a two-byte length.
/// </summary>
internal class CertificateVerifyReader : ExtensionsDeserializerBase<CertificateVerifyMessage2>
{
	public CertificateVerifyReader(ExtensionMessagesRules rules, BigEndianReaderPool readerPool) : base(rules, readerPool)
	{
	}

	protected override CertificateVerifyMessage2 ReadExtension(IBinaryReader reader, MessageHeader header)
	{
		var algorithm = (SignatureScheme3)reader.ReadUInt16();
		ushort signatureLength = reader.ReadUInt16();
		ByteSegment<byte> signature = reader.ReadSegment(signatureLength);

		return new CertificateVerifyMessage2(header, algorithm, signature);
	}
}
