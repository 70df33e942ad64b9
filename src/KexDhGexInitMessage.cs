/// <summary>
/// SSH_MSG_KEX_DH_GEX_REQUEST_OLD message (internal).
/// </summary>
internal class KexDhGexInitMessage : MessageBase
{
	private readonly int preferredSize;

	/// <summary>
	/// Translates the object to the payload of an SSH message.
	/// </summary>
	/// <param name="writer">Target.</param>
	public override void WritePayload(EncodingMemoryStream writer) {
		// The legacy request carries only the preferred size, unlike the three sizes of the newer
		// request.
		WriteByte(writer, (byte)PacketType.KexDhGexRequestOld);
		WriteUInt32(writer, (uint)this.preferredSize);
	}

	public KexDhGexInitMessage(int preferredSize) {
		this.preferredSize = preferredSize;
	}
}
