/// <summary>
/// SSH_MSG_KEX_DH_GEX_REQUEST message (internal).
/// </summary>
internal class KexDhGexRequestMessage : MessageBase
{
	private readonly int minSize;
	private readonly int preferredSize;
	private readonly int maxSize;

	/// <summary>
	/// Translates the object to the payload of an SSH message.
	/// </summary>
	/// <param name="writer">Target.</param>
	public override void WritePayload(EncodingMemoryStream writer) {
		WriteByte(writer, (byte)PacketType.KexDhGexRequest);
		// Sizes are cast to uint, so negative values become large numbers on the wire.
		WriteUInt32(writer, (uint)this.minSize);
		WriteUInt32(writer, (uint)this.preferredSize);
		WriteUInt32(writer, (uint)this.maxSize);
	}

	public KexDhGexRequestMessage(int minSize, int preferredSize, int maxSize) {
		this.minSize = minSize;
		this.preferredSize = preferredSize;
		this.maxSize = maxSize;
	}
}
