/// <summary>
/// SSH_MSG_KEX_DH_GEX_INIT message (internal).
/// </summary>
internal class KexDhGexOldRequestMessage : KexEcdhInitMessage
{
	/// <summary>
	/// Writes the KexDhGexInit code, then the public key stored by the KexEcdhInitMessage base
	/// constructor.
	/// </summary>
	public override void WritePayload(EncodingMemoryStream writer) {
		WriteByte(writer, (byte)PacketType.KexDhGexInit);
		WriteBytes(writer, this.GetPublicKey(), false);
	}

	public KexDhGexOldRequestMessage(byte[] dhPublicKey) : base(dhPublicKey) {
	}
}
