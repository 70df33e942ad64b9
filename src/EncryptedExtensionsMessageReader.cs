/*
 * Turns an EncryptedExtensions body into a message object by wrapping the base reader's extension
 * list together with the message header.
 */
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Reads an EncryptedExtensions message body (RFC 8446, 4.3.1): the extensions.
/// </summary>
internal class EncryptedExtensionsMessageReader : ExtensionsDeserializerBase<EncryptedExtensionsMessage>
{
	public EncryptedExtensionsMessageReader(ExtensionMessagesRules rules, BigEndianReaderPool readerPool) : base(rules, readerPool)
	{
	}

	protected override EncryptedExtensionsMessage ReadExtension(IBinaryReader reader, MessageHeader header)
	{
		// Only the extension list is read from the body before wrapping it.
		return new EncryptedExtensionsMessage(header, ReadExtensionList(reader, header));
	}
}
