/// <summary>
/// Reads an entire message body, whose length comes from the header, as verify data, and wraps it
/// with the header in a FinishedMessage2.
/// </summary>
internal class HelloExtensionsDeserializer : ExtensionsDeserializerBase<FinishedMessage2>
{
	public HelloExtensionsDeserializer(ExtensionMessagesRules rules, BigEndianReaderPool readerPool)
		: base(rules, readerPool)
	{
	}

	protected override FinishedMessage2 ReadExtension(IBinaryReader reader, MessageHeader header)
	{
		ByteSegment<byte> verifyData = reader.ReadBytes((int)header.BodyLength);
		return new FinishedMessage2(header, verifyData);
	}
}
