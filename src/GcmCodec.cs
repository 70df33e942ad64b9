/// <summary>
/// Writes a CertificateVerify message body (RFC 8446, 4.4.3): the signature scheme, then the
/// signature with a two-byte length.
/// </summary>
internal class GcmCodec : MessageSerializerBase<CertificateVerifyMessage2>
{
	protected override void WriteBody(PacketWriter writer, CertificateVerifyMessage2 message)
	{
		writer.WriteUInt16((ushort)message.Algorithm);
		writer.WriteUInt16((ushort)message.Signature.Length);
		SegmentExtensions2.WriteSegment(writer, message.Signature);
	}
}
