/// <summary>
/// SSH_MSG_KEXDH_INIT message (internal).
/// </summary>
internal class KexDhInitMessage : MessageBase
{
	private byte[] dhPublicKey;

	/// <summary>
	/// Translates the object to the payload of an SSH message.
	/// </summary>
	/// <param name="writer">Target.</param>
	public override void WritePayload(EncodingMemoryStream writer) {
		// The public value is written with a length prefix.
		WriteByte(writer, (byte)PacketType.KexDhInit);
		WriteBytes(writer, this.dhPublicKey, false);
	}

	protected byte[] GetPublicValue() => this.dhPublicKey;

	public KexDhInitMessage(byte[] dhPublicKey) {
		this.dhPublicKey = dhPublicKey;
	}
}
