/*
 * Builds and parses fixed-layout SSH transport messages. Each parsing constructor reads the first
 * byte and throws a ProtocolError SshException if it is not the expected type. It then reads the
 * fields in wire order. Where present, Serialize writes the type byte and the same fields in the
 * same order. DebugMessage can only be parsed, since it has no Serialize override and no value
 * constructor.
 */
using System;
using System.Text;
using Rebex.Net;

/// <summary>
/// SSH_MSG_DISCONNECT.
/// </summary>
internal class DisconnectMessage : MessageBase
{
	private uint _reasonCode;
	private string _description;
	private string _language;

	public SshErrorCode ReasonCode
	{
		get
		{
			// Codes outside 1 to 15 come back as Unknown instead of being cast. So 0 or 16 read as
			// Unknown, while 11 casts straight to its enum value.
			if (_reasonCode < 1 || _reasonCode > 15)
				return SshErrorCode.Unknown;
			return (SshErrorCode)_reasonCode;
		}
	}

	public string Description
	{
		get { return _description; }
	}

	public override void Serialize(EncodingMemoryStream writer)
	{
		WritePacketType(writer, (byte)PacketType.SSH_MSG_DISCONNECT);
		WriteUInt32(writer, _reasonCode);
		WriteString(writer, _description);
		WriteString(writer, _language);
	}

	public DisconnectMessage(uint reasonCode, string description)
	{
		_reasonCode = reasonCode;
		// Trailing periods are stripped, so "Connection lost." is sent as "Connection lost"; a
		// null description throws here. The language tag is set to an empty string.
		_description = description.TrimEnd('.');
		_language = "";
	}

	public DisconnectMessage(byte[] buffer, int start, int length, Encoding encoding)
	{
		var reader = new SshPacketReader(buffer, start, length, encoding);
		var packetType = reader.GetByte();
		if (packetType != (byte)PacketType.SSH_MSG_DISCONNECT)
			throw new SshException(SshErrorCode.ProtocolError, $"Unexpected packet {packetType}.");

		// The raw reason code is kept as read, so a value that ReasonCode reports as Unknown still
		// goes back out unchanged through Serialize.
		_reasonCode = reader.GetUInt32();
		_description = reader.GetString();
		_language = reader.GetString();
	}
}

/// <summary>
/// SSH_MSG_IGNORE.
/// </summary>
internal class IgnoreMessage : MessageBase
{
	private byte[] _data;

	public override void Serialize(EncodingMemoryStream writer)
	{
		WritePacketType(writer, (byte)PacketType.SSH_MSG_IGNORE);
		// With null data the packet is still well formed, because a zero uint32 is an empty SSH
		// string field.
		if (_data != null)
		{
			WriteBinary(writer, _data, false);
			return;
		}

		WriteUInt32(writer, 0);
	}

	public IgnoreMessage(byte[] data)
	{
		_data = data;
	}

	public IgnoreMessage(byte[] buffer, int start, int length, Encoding encoding)
	{
		var reader = new SshPacketReader(buffer, start, length, encoding);
		var packetType = reader.GetByte();
		if (packetType != (byte)PacketType.SSH_MSG_IGNORE)
			throw new SshException(SshErrorCode.ProtocolError, $"Unexpected packet {packetType}.");

		_data = reader.GetBinary();
	}

	/// <summary>
	/// A single shared instance whose payload is zero bytes long.
	/// </summary>
	public static readonly IgnoreMessage Empty = new IgnoreMessage(new byte[0]);
}

/// <summary>
/// SSH_MSG_DEBUG.
/// </summary>
internal class DebugMessage : MessageBase
{
	private bool _alwaysDisplay;
	private string _message;
	private string _language;

	public string Message
	{
		get { return _message; }
	}

	public DebugMessage(byte[] buffer, int start, int length, Encoding encoding)
	{
		var reader = new SshPacketReader(buffer, start, length, encoding);
		var packetType = reader.GetByte();
		if (packetType != (byte)PacketType.SSH_MSG_DEBUG)
			throw new SshException(SshErrorCode.ProtocolError, $"Unexpected packet {packetType}.");

		// All three fields are read in order even though only Message is exposed, because each
		// read moves the reader past its field.
		_alwaysDisplay = reader.GetBoolean();
		_message = reader.GetString();
		_language = reader.GetString();
	}
}

/// <summary>
/// SSH_MSG_SERVICE_ACCEPT.
/// </summary>
internal class ServiceAcceptMessage : MessageBase
{
	private string _serviceName;

	public override void Serialize(EncodingMemoryStream writer)
	{
		WritePacketType(writer, (byte)PacketType.SSH_MSG_SERVICE_ACCEPT);
		WriteString(writer, _serviceName);
	}

	public ServiceAcceptMessage(string serviceName)
	{
		_serviceName = serviceName;
	}

	public ServiceAcceptMessage(byte[] buffer, int start, int length, Encoding encoding)
	{
		var reader = new SshPacketReader(buffer, start, length, encoding);
		var packetType = reader.GetByte();
		if (packetType != (byte)PacketType.SSH_MSG_SERVICE_ACCEPT)
			throw new SshException(SshErrorCode.ProtocolError, $"Unexpected packet {packetType}.");

		_serviceName = reader.GetString();
	}
}

/// <summary>
/// SSH_MSG_SERVICE_REQUEST.
/// </summary>
internal class ServiceRequestMessage : MessageBase
{
	private string _serviceName;

	public override void Serialize(EncodingMemoryStream writer)
	{
		WritePacketType(writer, (byte)PacketType.SSH_MSG_SERVICE_REQUEST);
		WriteString(writer, _serviceName);
	}

	public ServiceRequestMessage(string serviceName)
	{
		_serviceName = serviceName;
	}

	public ServiceRequestMessage(byte[] buffer, int start, int length, Encoding encoding)
	{
		var reader = new SshPacketReader(buffer, start, length, encoding);
		var packetType = reader.GetByte();
		if (packetType != (byte)PacketType.SSH_MSG_SERVICE_REQUEST)
			throw new SshException(SshErrorCode.ProtocolError, $"Unexpected packet {packetType}.");

		_serviceName = reader.GetString();
	}
}

/// <summary>
/// SSH_MSG_UNIMPLEMENTED.
/// </summary>
internal class UnimplementedMessage : MessageBase
{
	private int _sequenceNumber;

	public override void Serialize(EncodingMemoryStream writer)
	{
		WritePacketType(writer, (byte)PacketType.SSH_MSG_UNIMPLEMENTED);
		// The sequence number is written as a signed 32-bit value, the same width the parsing
		// constructor reads back.
		WriteInt32(writer, _sequenceNumber);
	}

	public UnimplementedMessage(int sequenceNumber)
	{
		_sequenceNumber = sequenceNumber;
	}

	public UnimplementedMessage(byte[] buffer, int start, int length, Encoding encoding)
	{
		var reader = new SshPacketReader(buffer, start, length, encoding);
		var packetType = reader.GetByte();
		if (packetType != (byte)PacketType.SSH_MSG_UNIMPLEMENTED)
			throw new SshException(SshErrorCode.ProtocolError, $"Unexpected packet {packetType}.");

		_sequenceNumber = reader.GetInt32();
	}
}
