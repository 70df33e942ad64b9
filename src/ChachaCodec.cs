/// <summary>
/// Writes a ClientHello message (RFC 8446, 4.1.2). While the PSK extension is still detached
/// (its binders not computed yet), the result is the truncated ClientHello the binders are
/// computed over (RFC 8446, 4.2.11.2): everything up to, but not including, the binders list.
/// </summary>
internal class ChachaCodec : MessageSerializerBase<ClientHelloMessage2>, MessageSerializer
{
	public new ByteSegment<byte> Serialize(HandshakeMessage3 obj)
	{
		ByteSegment<byte> serialized = base.Serialize(obj);

		var clientHello = (ClientHelloMessage2)obj;
		if (!clientHello.HasPreSharedKeyExtension)
			return serialized;

		int binderLength = clientHello.PreSharedKeyExtension.GetValue().GetBinderLength();
		return serialized.Slice(0, serialized.Length - binderLength);
	}

	protected override void WriteBody(PacketWriter writer, ClientHelloMessage2 message)
	{
		writer.WriteUInt16((ushort)message.LegacyVersion);
		SegmentExtensions2.WriteSegment(writer, message.Random);
		writer.WriteByte((byte)message.SessionId.Length);
		SegmentExtensions2.WriteSegment(writer, message.SessionId);
		writer.WriteUInt16((ushort)(message.CipherSuite.Length * 2));
		foreach (ushort cipherSuite in message.CipherSuite)
			writer.WriteUInt16(cipherSuite);
		writer.WriteByte((byte)message.LegacyCompressionMethods.Length);
		SegmentExtensions2.WriteSegment(writer, message.LegacyCompressionMethods);
		WriteExtensions(writer, message);
	}
}
