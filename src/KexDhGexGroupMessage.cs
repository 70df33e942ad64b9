/*
 * Parses the server's group packet for Diffie-Hellman group exchange. After checking the message
 * code, it reads two byte strings in order: the prime first, then the generator.
 */
using System.Text;
using Rebex.Net;

/// <summary>
/// SSH_MSG_KEX_DH_GEX_GROUP message (internal).
/// </summary>
internal class KexDhGexGroupMessage : MessageBase
{
	private readonly byte[] prime;
	private readonly byte[] generator;

	/// <summary>
	/// Returns the first value read from the packet, the prime; GetSignatureBlob returns the
	/// second, the generator.
	/// </summary>
	public byte[] GetHashBlob() => this.prime;
	public byte[] GetSignatureBlob() => this.generator;

	public KexDhGexGroupMessage(byte[] data, int index, int count, Encoding encoding) {
		SshPacketReader reader = new SshPacketReader(data, index, count, encoding);
		byte msgCode = reader.ReadByte();
		if (msgCode != (byte)PacketType.KexDhGexGroup)
			throw new SshException(SshErrorCode.ConnectionClosedByPeer, StringFormatter.Format("Unexpected packet {0}.", msgCode));

		this.prime = reader.ReadBytes();
		this.generator = reader.ReadBytes();
	}
}
