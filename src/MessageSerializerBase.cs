/*
 * Serializes a handshake message as its header followed by a body written by the subclass.
 * Serialize checks the argument, then rents a PacketWriter from the shared pool and writes the
 * type byte, the body length and the body. It takes the writer's segment before the finally block
 * disposes the writer. WriteExtensions serves bodies that carry an extension block.
 */
using System;
using System.Collections.Generic;

internal abstract class MessageSerializerBase<TMessage> : MessageSerializer where TMessage : HandshakeMessage3
{
	public ByteSegment<byte> Serialize(HandshakeMessage3 obj)
	{
		if (obj == null)
		{
			throw new ArgumentNullException("obj");
		}
		// The exact runtime type is required, so a subclass of TMessage is rejected as well.
		if (obj.GetType() != typeof(TMessage))
		{
			throw new ArgumentException("obj");
		}
		PacketWriter writer = BufferPool2.SharedPool.Rent();
		try
		{
			WriteHeader(writer, obj.Header);
			TMessage message = (TMessage)obj;
			WriteBody(writer, message);
			ByteSegment<byte> result = writer.ToSegment();
			return result;
		}
		finally
		{
			if (writer != null)
			{
				((IDisposable)writer).Dispose();
			}
		}
	}

	protected abstract void WriteBody(PacketWriter writer, TMessage message);

	protected virtual void WriteHeader(PacketWriter writer, MessageHeader header)
	{
		writer.WriteByte((byte)header.MessageType);
		SegmentExtensions2.WriteFields(writer, header.BodyLength);
	}

	protected virtual void WriteExtensions(PacketWriter packetStream, IExtensionCollection extensionsOwner)
	{
		if (packetStream == null)
		{
			throw new ArgumentNullException("packetStream");
		}
		if (extensionsOwner == null)
		{
			throw new ArgumentNullException("extensionsOwner");
		}
		// Writes the same two-byte block length that ReadExtensionList reads first, followed by
		// each extension in enumeration order.
		int length = extensionsOwner.GetEncodedLength();
		packetStream.WriteUInt16((ushort)length);
		using IEnumerator<HandshakeExtension> enumerator = extensionsOwner.Extensions.GetEnumerator();
		while (enumerator.MoveNext())
		{
			enumerator.Current.WriteTo(packetStream);
		}
	}
}
