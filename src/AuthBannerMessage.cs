/*
 * Parses an SSH user-authentication banner packet. It checks the message code, reads the banner
 * text and replaces control characters with spaces, keeping line feeds. It then reads the trailing
 * language tag and discards it.
 */
using System.Text;
using Rebex.Net;

/// <summary>
/// SSH_MSG_USERAUTH_BANNER message (internal).
/// </summary>
internal class AuthBannerMessage : MessageBase
{
	private string message;

	public string Banner => this.message;

	public AuthBannerMessage(byte[] data, int index, int count, Encoding encoding) {
		SshPacketReader reader = new SshPacketReader(data, index, count, encoding);
		byte msgCode = reader.ReadByte();
		if (msgCode != (byte)PacketType.UserAuthBanner)
			throw new SshException(SshErrorCode.ConnectionClosedByPeer, StringFormatter.Format("Unexpected packet {0}.", msgCode));

		this.message = reader.ReadString();
		if (this.message.Length > 0) {
			var sb = new StringBuilder();

			for (int i = 0; i < this.message.Length; i += 1) {
				var c = this.message[i];
				// Characters below 32 and DEL (127) become spaces, and line feed is the only
				// control character kept, so "a\r\nb" becomes "a \nb".
				if ((c >= 32 && c != 127) || (c == '\n')) sb.Append(c); else sb.Append(' ');
			}

			this.message = sb.ToString();
		}

		reader.ReadString();  // language is always empty
	}
}
