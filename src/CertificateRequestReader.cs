using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Reads a CertificateRequest message body (RFC 8446, 4.3.2): the request context with a
/// one-byte length, then the extensions.
/// </summary>
internal class CertificateRequestReader : ExtensionsDeserializerBase<CertificateRequestMessage2>
{
	public CertificateRequestReader(ExtensionMessagesRules rules, BigEndianReaderPool readerPool) : base(rules, readerPool)
	{
	}

	protected override CertificateRequestMessage2 ReadExtension(IBinaryReader reader, MessageHeader header)
	{
		byte contextLength = reader.ReadByte();
		ByteSegment<byte> requestContext = reader.ReadSegment(contextLength);
		IExtensionCollection extensions = ReadExtensionList(reader, header);

		return new CertificateRequestMessage2(header, requestContext, extensions);
	}
}
