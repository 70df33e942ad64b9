/// <summary>
/// Writes a FinishedMessage2 body as its verify data after the header.
/// </summary>
internal class HelloExtensionsSerializer : MessageSerializerBase<FinishedMessage2>
{
	protected override void WriteBody(PacketWriter writer, FinishedMessage2 message)
	{
		SegmentExtensions2.WriteSegment(writer, message.VerifyData);
	}
}
