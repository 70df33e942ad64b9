/// <summary>
/// Writes an EncryptedExtensions message body (RFC 8446, 4.3.1): the extensions.
/// </summary>
internal class CbcCodec : MessageSerializerBase<EncryptedExtensionsMessage>
{
	protected override void WriteBody(PacketWriter writer, EncryptedExtensionsMessage message)
	{
		WriteExtensions(writer, message);
	}
}
