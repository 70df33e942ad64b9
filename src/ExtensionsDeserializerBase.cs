/*
 * Parses TLS 1.3 handshake messages, each a one-byte type and a 24-bit body length followed by the
 * body, and hands each body to a subclass through ReadExtension. DeserializeBody only peeks a
 * header. In this class, Deserialize, DeserializeWithHeader and DeserializeRaw all reach
 * ReadMessage. ReadMessage checks that the body is complete, parses it through its own pooled
 * reader, and returns the message with the bytes that follow it. Every rented reader is disposed
 * in a finally block. ReadExtensionList parses and validates an extensions block against the
 * shared rules.
 */
using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.AlertProtocol;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal abstract class ExtensionsDeserializerBase<TMessage> : IMessageDeserializer where TMessage : HandshakeMessage3
{
	private const string InvalidExtensionsLength = "Deserializer - invalid length of the extensions.";

	protected const string UnexpectedExtensionMessage = "Deserializer - unexpected extension in message. {0}";

	private readonly ExtensionMessagesRules rules;

	private readonly BigEndianReaderPool readerPool;

	public ExtensionMessagesRules Rules => rules;

	protected ExtensionsDeserializerBase(ExtensionMessagesRules rules, BigEndianReaderPool readerPool)
	{
		if (rules == null)
		{
			throw new ArgumentNullException("extensionMessagesRules");
		}
		if (readerPool == null)
		{
			throw new ArgumentNullException("bigEndianReaderPool");
		}
		this.rules = rules;
		this.readerPool = readerPool;
	}

	/// <summary>
	/// Receives a reader over the message body only, sized by the header's body length. ReadMessage
	/// sets RawPayload on the returned message afterwards.
	/// </summary>
	protected abstract TMessage ReadExtension(IBinaryReader reader, MessageHeader header);

	public ItemList<TResult> Deserialize<TResult>(ByteSegment<byte> data) where TResult : HandshakeMessage3
	{
		ItemList<HandshakeMessage3> list = Deserialize(data);
		// When a message is present and is not a TResult, the cast throws InvalidCastException.
		return new ItemList<TResult>(MaybeExtensions.Map<HandshakeMessage3, TResult>(list.Message, message => (TResult)message), list.Remaining);
	}

	public virtual ItemList<HandshakeMessage3> Deserialize(ByteSegment<byte> data)
	{
		IBinaryReader reader = readerPool.Rent(data);
		try
		{
			ItemList<HandshakeMessage3> list = ParseExtensions(reader);
			// If fewer than four bytes were available, there is no header, and the result carries
			// only the leftover bytes and no message.
			if (list.Header.HasValue)
			{
				return DeserializeRaw(reader, list.Header.GetValue());
			}
			return WithoutMessage(list);
		}
		finally
		{
			if (reader != null)
			{
				reader.Dispose();
			}
		}
	}

	/// <summary>
	/// Skips header peeking and trusts the header supplied by the caller.
	/// </summary>
	public virtual ItemList<HandshakeMessage3> DeserializeWithHeader(ByteSegment<byte> data, MessageHeader header)
	{
		if (header == null)
		{
			throw new ArgumentNullException("header");
		}
		IBinaryReader reader = readerPool.Rent(data);
		try
		{
			return ReadMessage(reader, header);
		}
		finally
		{
			if (reader != null)
			{
				reader.Dispose();
			}
		}
	}

	public virtual ItemList<HandshakeMessage3> DeserializeRaw(IBinaryReader rawData, MessageHeader header)
	{
		if (rawData == null)
		{
			throw new ArgumentNullException("rawData");
		}
		return ReadMessage(rawData, header);
	}

	public ItemList<TResult> DeserializeRaw<TResult>(IBinaryReader rawData, MessageHeader header) where TResult : HandshakeMessage3
	{
		ItemList<HandshakeMessage3> list = DeserializeRaw(rawData, header);
		return new ItemList<TResult>(MaybeExtensions.Map<HandshakeMessage3, TResult>(list.Message, message => (TResult)message), list.Remaining);
	}

	/// <summary>
	/// Returns the peeked header and the undivided input without parsing a body.
	/// </summary>
	public virtual ItemList<HandshakeMessage3> DeserializeBody(ByteSegment<byte> data)
	{
		IBinaryReader reader = readerPool.Rent(data);
		try
		{
			return ParseExtensions(reader);
		}
		finally
		{
			if (reader != null)
			{
				reader.Dispose();
			}
		}
	}

	public virtual ItemList<HandshakeMessage3> DeserializeBodyRaw(IBinaryReader reader)
	{
		return ParseExtensions(reader);
	}

	public virtual HandshakeMessage3 DeserializeExtension(IBinaryReader rawData, MessageHeader header)
	{
		if (rawData == null)
		{
			throw new ArgumentNullException("rawData");
		}
		if (header == null)
		{
			throw new ArgumentNullException("header");
		}
		return ReadExtension(rawData, header);
	}

	protected virtual ItemList<HandshakeMessage3> ParseExtensions(IBinaryReader reader)
	{
		// A header needs one type byte plus a three-byte length, so fewer than four bytes cannot
		// hold one.
		if (reader.Length < 4)
		{
			return new ItemList<HandshakeMessage3>(Optional<MessageHeader>.None, ReaderExtensions.ReadRemaining(reader));
		}
		byte messageType = reader.ReadByte();
		UInt24 bodyLength = ReaderExtensions.ReadHeader(reader);
		MessageHeader header = new MessageHeader((HandshakeType2)messageType, bodyLength);
		// Rewinds over the header so the returned bytes still begin with it and the message stays
		// unconsumed.
		reader.Position -= 4;
		ByteSegment<byte> remaining = ReaderExtensions.ReadRemaining(reader);
		return new ItemList<HandshakeMessage3>((Optional<MessageHeader>)header, remaining);
	}

	/// <summary>
	/// The block is a two-byte total length followed by entries of two-byte type, two-byte length
	/// and data. An exhausted reader yields the shared empty collection instead of a rented one.
	/// </summary>
	protected virtual IExtensionCollection ReadExtensionList(IBinaryReader reader, MessageHeader header)
	{
		if (ReaderExtensions.IsAtEnd(reader))
		{
			return ExtensionCollection.Empty;
		}
		ushort length = reader.ReadUInt16();
		if (length > reader.Length)
		{
			throw new Tls13SyntaxException(InvalidExtensionsLength);
		}
		int consumed = 0;
		ExtensionCollection extensions = ExtensionCollection.Rent();
		while (consumed < length)
		{
			// The four bytes of an entry's type and length are counted before they are read, so a
			// block too short for another entry header fails. Example: a block length of 10
			// holding one entry with 6 data bytes counts 4, then 10, and the loop ends exactly.
			consumed += 4;
			if (consumed > length)
			{
				throw new Tls13SyntaxException(InvalidExtensionsLength);
			}
			ExtensionType extensionType = (ExtensionType)reader.ReadUInt16();
			// ServerHello skips the rules check. Every other message type rejects, as a semantic
			// error, a known extension that the rules do not list for it.
			if (header.MessageType != HandshakeType2.ServerHello && !Rules.IsExtensionAllowedFor(header, extensionType))
			{
				throw new Tls13SemanticException(StringFormatter.Format(UnexpectedExtensionMessage, extensionType));
			}
			ushort extensionLength = reader.ReadUInt16();
			consumed += extensionLength;
			if (consumed > length)
			{
				throw new Tls13SyntaxException(InvalidExtensionsLength);
			}
			// Steps back over the length field, so the data passed to CreateExtension starts with
			// the extension's own two-byte length.
			reader.Position -= 2;
			ByteSegment<byte> extensionData = reader.ReadBytes(2 + extensionLength);
			HandshakeExtension extension = HandshakeExtension.CreateExtension(extensionType, extensionData, header.MessageType);
			extensions.AddUnique(extension);
		}
		return extensions;
	}

	private static ItemList<HandshakeMessage3> WithoutMessage(ItemList<HandshakeMessage3> list)
	{
		return new ItemList<HandshakeMessage3>(Optional<HandshakeMessage3>.None, list.Remaining);
	}

	private ItemList<HandshakeMessage3> ReadMessage(IBinaryReader reader, MessageHeader header)
	{
		int start = reader.Position;
		int bodyStart = reader.Position + 4;
		// Compares the bytes after the four-byte header with the declared body length, which
		// catches a body cut short in this buffer before any of it is read.
		if (reader.Length - bodyStart < (int)header.BodyLength)
		{
			// A known type that is incomplete here raises a fatal unexpected_message alert. An
			// unrecognised type instead returns the header and all remaining bytes with no
			// message.
			if (header.IsValidMessageType)
			{
				throw new Tls13HandshakeException("Handshake messages MUST NOT span key changes.", (Optional<Alert>)new Alert(AlertLevel2.Fatal, AlertDescription.UnexpectedMessage));
			}
			return new ItemList<HandshakeMessage3>((Optional<MessageHeader>)header, ReaderExtensions.ReadRemaining(reader));
		}
		// Skips the four header bytes and takes exactly the body, giving the subclass a reader
		// over this message only.
		ByteSegment<byte> body = ReaderExtensions.ReadSegment(reader, 4, (int)header.BodyLength);
		IBinaryReader bodyReader = readerPool.Rent(body);
		TMessage message;
		try
		{
			message = ReadExtension(bodyReader, header);
		}
		finally
		{
			if (bodyReader != null)
			{
				bodyReader.Dispose();
			}
		}
		int messageLength = (int)header.BodyLength + 4;
		// The raw payload spans header plus body: a body length of 32 gives 36 bytes taken from
		// start.
		message.RawPayload = reader.GetBuffer().Slice(start, messageLength);
		// The remaining bytes begin right after this message, ready for parsing the next one.
		return new ItemList<HandshakeMessage3>((Optional<HandshakeMessage3>)message, ReaderExtensions.ReadSliceFrom(reader, messageLength));
	}
}
