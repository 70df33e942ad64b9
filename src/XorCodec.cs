/// <summary>
/// Writes an EndOfEarlyData message (RFC 8446, 4.5), which has an empty body.
/// </summary>
internal class XorCodec : MessageSerializerBase<EndOfEarlyDataMessage>
{
	protected override void WriteBody(PacketWriter writer, EndOfEarlyDataMessage message)
	{
	}
}
