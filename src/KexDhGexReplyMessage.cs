/*
 * Parses a group-exchange reply with the shared DH reply parser, expecting the KexDhGexReply
 * message code.
 */
using System.Text;

/// <summary>
/// SSH_MSG_KEX_DH_GEX_REPLY message (internal).
/// </summary>
internal class KexDhGexReplyMessage : KexDhReplyMessage
{
	public KexDhGexReplyMessage(byte[] data, int index, int count, Encoding encoding)
		: base(data, index, count, PacketType.KexDhGexReply, encoding) {
	}
}
