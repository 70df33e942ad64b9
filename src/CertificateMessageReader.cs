using System.Collections.Generic;

using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Reads a Certificate message body (RFC 8446, 4.4.2): the request context with a one-byte
/// length, then the certificate list with a three-byte length. Entries are read as X.509
/// certificates, the type used unless another one was negotiated.
/// </summary>
internal class CertificateMessageReader : ExtensionsDeserializerBase<CertificateMessage2>
{
	private const string InvalidCertificateListLength = "Invalid certificate list length.";

	public CertificateMessageReader(ExtensionMessagesRules rules, BigEndianReaderPool readerPool) : base(rules, readerPool)
	{
	}

	protected override CertificateMessage2 ReadExtension(IBinaryReader reader, MessageHeader header)
	{
		byte contextLength = reader.ReadByte();
		ByteSegment<byte> requestContext = reader.ReadSegment(contextLength);

		int listLength = ReaderExtensions.ReadHeader(reader);
		int end = reader.Position + listLength;
		if (end > reader.Length)
			throw new Tls13SyntaxException(InvalidCertificateListLength);

		var entries = new List<CertificateEntry>();
		while (reader.Position < end)
		{
			int dataLength = ReaderExtensions.ReadHeader(reader);
			ByteSegment<byte> data = reader.ReadSegment(dataLength);
			IExtensionCollection extensions = ReadExtensionList(reader, header);
			entries.Add(new CertificateEntry(CertificateType.X509, ByteSegment<byte>.Empty, data, extensions));
		}

		if (reader.Position != end)
			throw new Tls13SyntaxException(InvalidCertificateListLength);

		return new CertificateMessage2(header, requestContext, entries.ToArray());
	}
}
