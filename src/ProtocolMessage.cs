/*
 * Holds one record payload as a byte segment with its content type, optional extensions and a
 * read-only flag. The shorter constructors default extensions to None and isReadOnly to false, and
 * the ArraySegment constructor casts its segment to ByteSegment. IsClientHello checks only the
 * first payload byte of a Handshake record.
 */
#region

using System;

#endregion

internal class ProtocolMessage
{
	public ProtocolMessage(ArraySegment<byte> segment, ContentType type) : this((ByteSegment<byte>)segment, type, Optional<object>.None, false)
	{
	}

	public ProtocolMessage(ByteSegment<byte> data, ContentType type, Optional<object> extensions) : this(data, type, extensions, false)
	{
	}

	public ProtocolMessage(ByteSegment<byte> data, ContentType type, Optional<object> extensions, bool isReadOnly)
	{
		Data = data;
		Type = type;
		Extensions = extensions;
		IsReadOnly = isReadOnly;
	}

	/// <summary>
	/// Setters are private and only the constructor assigns them, so values are fixed after
	/// construction.
	/// </summary>
	private bool _isReadOnly;
	public bool IsReadOnly { get => _isReadOnly; private set => _isReadOnly = value; }

	private ByteSegment<byte> _data;
	public ByteSegment<byte> Data { get => _data; private set => _data = value; }

	private ContentType _type;
	public ContentType Type { get => _type; private set => _type = value; }

	/// <summary>
	/// Whether the payload is a handshake record starting with a ClientHello.
	/// </summary>
	public bool IsClientHello => Type == ContentType.Handshake && Data.Length > 0 && Data[0] == (byte)HandshakeType2.ClientHello;

	private Optional<object> _extensions;
	public Optional<object> Extensions { get => _extensions; private set => _extensions = value; }
}
