/*
 * Parses a Diffie-Hellman reply. After the message code check, it reads the server's host key
 * blob, its public value and the signature blob, in that order. The protected constructor lets
 * subclasses such as the group-exchange reply reuse this parsing with a different expected code.
 */
using System.Text;
using Rebex.Net;

/// <summary>
/// SSH_MSG_KEXDH_REPLY message (internal).
/// </summary>
internal class KexDhReplyMessage : MessageBase
{
	// host key and its format
	private byte[] hostKeyBlob;
	private byte[] dhPublicKey;
	private byte[] hostSignatureBlob;

	public byte[] GetServerPublicValue() => this.dhPublicKey;

	public byte[] GetSignatureBlob() {
		// A 40-byte signature whose host key blob starts with the name ssh-dss is rebuilt as that
		// name followed by the signature bytes. Any other length or key format returns the stored
		// blob unchanged.
		if (this.hostSignatureBlob.Length == 40) {
			// a bare DSA signature gets prefixed by its format name
			string format = new SshPacketReader(this.hostKeyBlob, 0, this.hostKeyBlob.Length, TextEncodings.Ascii).ReadString();
			if (format == "ssh-dss") {
				EncodingMemoryStream writer = new EncodingMemoryStream(TextEncodings.Ascii);
				WriteString(writer, format);
				WriteBytes(writer, this.hostSignatureBlob, false);
				return writer.ToArray();
			}
		}

		return this.hostSignatureBlob;
	}

	public byte[] GetHostKeyBlob() => this.hostKeyBlob;

	protected KexDhReplyMessage(byte[] data, int index, int count, PacketType expectedMessageCode, Encoding encoding) {
		SshPacketReader reader = new SshPacketReader(data, index, count, encoding);
		byte msgCode = reader.ReadByte();
		if (msgCode != (byte)expectedMessageCode)
			throw new SshException(SshErrorCode.ConnectionClosedByPeer, StringFormatter.Format("Unexpected packet {0}.", msgCode));

		this.hostKeyBlob = reader.ReadBytes();
		this.dhPublicKey = reader.ReadBytes();
		this.hostSignatureBlob = reader.ReadBytes();
	}

	public KexDhReplyMessage(byte[] data, int index, int count, Encoding encoding) : this(data, index, count, PacketType.KexDhReply, encoding) {
	}
}
