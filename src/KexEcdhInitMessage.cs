/// <summary>
/// SSH_MSG_KEX_ECDH_INIT message (internal).
/// </summary>
internal class KexEcdhInitMessage : MessageBase
{
	private byte[] dhPublicKey;

	/// <summary>
	/// Translates the object to the payload of an SSH message.
	/// </summary>
	/// <param name="writer">Target.</param>
	public override void WritePayload(EncodingMemoryStream writer) {
		// The ECDH init is written with the same type code as the classic DH init.
		WriteByte(writer, (byte)PacketType.KexDhInit);
		// The key is written with a length prefix.
		WriteBytes(writer, this.dhPublicKey, false);
	}

	protected byte[] GetPublicKey() => this.dhPublicKey;

	public KexEcdhInitMessage(byte[] dhPublicKey) {
		this.dhPublicKey = dhPublicKey;
	}
}
