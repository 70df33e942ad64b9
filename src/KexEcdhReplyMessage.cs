/*
 * Parses an ECDH key-exchange reply. After matching the message code, it reads the host key blob,
 * the server's public value and the signature, in that order, and returns each unchanged. Unlike
 * the DH reply, it does not reformat the signature.
 */
using System.Text;
using Rebex.Net;

/// <summary>
/// SSH_MSG_KEX_ECDH_REPLY message (internal).
/// </summary>
internal class KexEcdhReplyMessage : MessageBase
{
	private byte[] hostKeyBlob;
	private byte[] serverPublicValue;
	private byte[] signature;

	public byte[] GetServerPublicValue() => this.serverPublicValue;
	public byte[] GetSignature() => this.signature;
	public byte[] GetHostKeyBlob() => this.hostKeyBlob;

	protected KexEcdhReplyMessage(byte[] data, int index, int count, PacketType expectedMessageCode, Encoding encoding) {
		SshPacketReader reader = new SshPacketReader(data, index, count, encoding);
		byte msgCode = reader.ReadByte();
		if (msgCode != (byte)expectedMessageCode)
			throw new SshException(SshErrorCode.ConnectionClosedByPeer, StringFormatter.Format("Unexpected packet {0}.", msgCode));

		this.hostKeyBlob = reader.ReadBytes();
		this.serverPublicValue = reader.ReadBytes();
		this.signature = reader.ReadBytes();
	}

	/// <summary>
	/// The public constructor expects the KexDhReply code, the same code the plain DH reply
	/// accepts.
	/// </summary>
	public KexEcdhReplyMessage(byte[] data, int index, int count, Encoding encoding) : this(data, index, count, PacketType.KexDhReply, encoding) {
	}
}
