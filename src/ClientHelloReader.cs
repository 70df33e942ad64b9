using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Reads a ClientHello message body (RFC 8446, 4.1.2): legacy version, 32-byte random, session
/// id with a one-byte length, cipher suites with a two-byte length, compression methods with a
/// one-byte length, then the extensions, of which pre_shared_key must be the last.
/// </summary>
internal class ClientHelloReader : ExtensionsDeserializerBase<ClientHelloMessage2>
{
	private const string InvalidCipherSuitesLength = "Invalid cipher suites length.";
	private const string PreSharedKeyNotLast = "The pre_shared_key extension is not the last extension.";

	public ClientHelloReader(ExtensionMessagesRules rules, BigEndianReaderPool readerPool) : base(rules, readerPool)
	{
	}

	protected override ClientHelloMessage2 ReadExtension(IBinaryReader reader, MessageHeader header)
	{
		var legacyVersion = (ProtocolVersion3)reader.ReadUInt16();
		ByteSegment<byte> random = reader.ReadSegment(32);
		byte sessionIdLength = reader.ReadByte();
		ByteSegment<byte> sessionId = reader.ReadSegment(sessionIdLength);

		ushort cipherSuitesLength = reader.ReadUInt16();
		if (cipherSuitesLength % 2 != 0)
			throw new Tls13SyntaxException(InvalidCipherSuitesLength);
		ushort[] cipherSuites = ReaderExtensions.ReadArray(reader, r => r.ReadUInt16(), cipherSuitesLength / 2);

		byte compressionMethodsLength = reader.ReadByte();
		ByteSegment<byte> compressionMethods = reader.ReadSegment(compressionMethodsLength);

		IExtensionCollection extensions = ReadExtensionList(reader, header);
		if (extensions.Contains(ExtensionType.PreSharedKey) && extensions.Last.GetValue().ExtensionType != ExtensionType.PreSharedKey)
			throw new Tls13SemanticException(PreSharedKeyNotLast);

		return new ClientHelloMessage2(header, legacyVersion, random, sessionId, cipherSuites, compressionMethods, extensions);
	}
}
