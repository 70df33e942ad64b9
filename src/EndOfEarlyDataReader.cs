using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Reads an EndOfEarlyData message (RFC 8446, 4.5), which has an empty body.
/// </summary>
internal class EndOfEarlyDataReader : ExtensionsDeserializerBase<EndOfEarlyDataMessage>
{
	public EndOfEarlyDataReader(ExtensionMessagesRules rules, BigEndianReaderPool readerPool) : base(rules, readerPool)
	{
	}

	protected override EndOfEarlyDataMessage ReadExtension(IBinaryReader reader, MessageHeader header)
	{
		return new EndOfEarlyDataMessage(header);
	}
}
