using System.Text;
using Rebex.Net;

/// <summary>
/// SSH_MSG_USERAUTH_FAILURE message (internal).
/// </summary>
internal class UserAuthFailureMessage : MessageBase
{
	private string[] methods;
	private bool partialSuccess;

	public string[] AuthenticationsThatCanContinue => this.methods;
	public bool PartialSuccess => this.partialSuccess;

	public UserAuthFailureMessage(byte[] data, int index, int count, Encoding encoding) {
		SshPacketReader reader = new SshPacketReader(data, index, count, encoding);
		byte msgCode = reader.ReadByte();
		if (msgCode != (byte)PacketType.UserAuthFailure)
			throw new SshException(SshErrorCode.ConnectionClosedByPeer, StringFormatter.Format("Unexpected packet {0}.", msgCode));

		// Method names keep the server's order; partialSuccess true means the last attempt was
		// accepted but further authentication is needed.
		this.methods = reader.ReadStringList();
		this.partialSuccess = reader.ReadBool();
	}
}
