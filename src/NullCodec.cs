/// <summary>
/// Writes a Certificate message body (RFC 8446, 4.4.2): the request context with a one-byte
/// length, then the certificate list with a three-byte length, each entry being its data with a
/// three-byte length followed by its extensions.
/// </summary>
internal class NullCodec : MessageSerializerBase<CertificateMessage2>
{
	protected override void WriteBody(PacketWriter writer, CertificateMessage2 message)
	{
		writer.WriteByte((byte)message.CertificateData.Length);
		SegmentExtensions2.WriteSegment(writer, message.CertificateData);

		SegmentExtensions2.WriteFields(writer, (UInt24)MessageExtensions.GetTotalLength(message.CertificateEntries));
		foreach (CertificateEntry entry in message.CertificateEntries)
		{
			ByteSegment<byte> data = entry.GetCertificateBytes();
			SegmentExtensions2.WriteFields(writer, (UInt24)data.Length);
			SegmentExtensions2.WriteSegment(writer, data);
			WriteExtensions(writer, entry.ExtensionSet);
		}
	}
}
