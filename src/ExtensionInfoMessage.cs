using System;
using System.Collections.Generic;
using System.Text;
using Rebex.Net;

/// <summary>
/// SSH extension info message (SSH_MSG_EXT_INFO).
/// </summary>
internal class ExtensionInfoMessage : MessageBase
{
	/// <summary>
	/// Determine server-sig-algs value sent by peer, if any.
	/// </summary>
	/// <returns>List of supported client key algorithms or null if not specified (i.e. any algorithm can be used).</returns>
	public string[] GetSupportedClientKeyAlgorithms()
	{
		string[] result = null;
		if (_extensions.TryGetValue("server-sig-algs", out var algs))
		{
			result = TextEncodings.Ascii.GetString(algs).Split(',');
		}

		return result;
	}

	// serializes packet into the writer
	public override void Serialize(EncodingMemoryStream writer)
	{
		WritePacketType(writer, (byte)PacketType.SSH_MSG_EXT_INFO);
		WriteInt32(writer, _extensions.Count);

		foreach (var e in _extensions)
		{
			WriteString(writer, e.Key);
			WriteBinary(writer, e.Value, false);
		}
	}

	/// <summary>
	/// Names are matched without regard to case, so a repeated name in a packet overwrites the
	/// earlier value.
	/// </summary>
	private Dictionary<string, byte[]> _extensions = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

	public ExtensionInfoMessage()
	{
	}

	// builds packet from byte buffer
	public ExtensionInfoMessage(byte[] buffer, int start, int length, Encoding encoding)
	{
		var reader = new SshPacketReader(buffer, start, length, encoding);

		// packet type
		var packetType = reader.GetByte();
		if (packetType != (byte)PacketType.SSH_MSG_EXT_INFO)
			throw new SshException(SshErrorCode.ProtocolError, $"Unexpected packet {packetType}.");

		int pairs = reader.GetInt32();
		// Key is read before value on each pass; a zero or negative count leaves the dictionary
		// empty.
		for (; pairs-- > 0; _extensions[reader.GetString()] = reader.GetBinary()) ;
	}
}
