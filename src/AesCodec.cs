/// <summary>
/// Writes a CertificateRequest message body (RFC 8446, 4.3.2): the request context with a
/// one-byte length, then the extensions.
/// </summary>
internal class AesCodec : MessageSerializerBase<CertificateRequestMessage2>
{
	protected override void WriteBody(PacketWriter writer, CertificateRequestMessage2 message)
	{
		writer.WriteByte((byte)message.RequestContext.Length);
		SegmentExtensions2.WriteSegment(writer, message.RequestContext);
		WriteExtensions(writer, message);
	}
}
