using System.Text;
using Rebex.Net;

/// <summary>
/// SSH_MSG_NEWKEYS message (internal).
/// </summary>
internal class NewKeysMessage : MessageBase
{
	/// <summary>
	/// Translates the object to the payload of an SSH message.
	/// </summary>
	/// <param name="writer">Target.</param>
	public override void WritePayload(EncodingMemoryStream writer) {
		// The message is only its type byte, with no other payload.
		WriteByte(writer, (byte)PacketType.NewKeys);
	}

	public NewKeysMessage() {
	}

	public NewKeysMessage(byte[] data, int index, int count, Encoding encoding) {
		SshPacketReader reader = new SshPacketReader(data, index, count, encoding);
		byte msgCode = reader.ReadByte();
		// Nothing follows the type byte, so checking it is the whole parse.
		if (msgCode != (byte)PacketType.NewKeys)
			throw new SshException(SshErrorCode.ConnectionClosedByPeer, StringFormatter.Format("Unexpected packet {0}.", msgCode));
	}
}
