/*
 * Routes each handshake message body to the deserializer registered for its message type. Header
 * peeking, length checks and raw-payload capture come from the base class. The ReadExtension
 * override picks a per-type deserializer and calls its DeserializeExtension with the body reader
 * and the header. Ten message types are resolved once into fields in the constructor, and any
 * other type is looked up in the dictionary on each call.
 */
using System;
using System.Collections.Generic;

internal class HandshakeMessageDeserializer : ExtensionsDeserializerBase<HandshakeMessage3>
{
	/// <summary>
	/// The caller's dictionary is stored by reference, not copied, so later changes to it are
	/// visible to the default case.
	/// </summary>
	private readonly Dictionary<HandshakeType2, IMessageDeserializer> deserializers;

	private readonly IMessageDeserializer certificateDeserializer;

	private readonly IMessageDeserializer certificateRequestDeserializer;

	private readonly IMessageDeserializer certificateVerifyDeserializer;

	private readonly IMessageDeserializer clientHelloDeserializer;

	private readonly IMessageDeserializer encryptedExtensionsDeserializer;

	private readonly IMessageDeserializer endOfEarlyDataDeserializer;

	private readonly IMessageDeserializer newSessionTicketDeserializer;

	private readonly IMessageDeserializer keyUpdateDeserializer;

	private readonly IMessageDeserializer serverHelloDeserializer;

	private readonly IMessageDeserializer finishedDeserializer;

	public HandshakeMessageDeserializer(Dictionary<HandshakeType2, IMessageDeserializer> deserializers, ExtensionMessagesRules rules, BigEndianReaderPool readerPool)
		: base(rules, readerPool)
	{
		if (deserializers == null)
		{
			throw new ArgumentNullException("deserializers");
		}
		this.deserializers = deserializers;
		// The dictionary indexer throws KeyNotFoundException if any of these ten types is missing,
		// so an incomplete map fails at construction rather than during parsing.
		certificateDeserializer = this.deserializers[HandshakeType2.Certificate];
		certificateRequestDeserializer = this.deserializers[HandshakeType2.CertificateRequest];
		certificateVerifyDeserializer = this.deserializers[HandshakeType2.CertificateVerify];
		clientHelloDeserializer = this.deserializers[HandshakeType2.ClientHello];
		encryptedExtensionsDeserializer = this.deserializers[HandshakeType2.EncryptedExtensions];
		endOfEarlyDataDeserializer = this.deserializers[HandshakeType2.EndOfEarlyData];
		keyUpdateDeserializer = this.deserializers[HandshakeType2.KeyUpdate];
		newSessionTicketDeserializer = this.deserializers[HandshakeType2.NewSessionTicket];
		serverHelloDeserializer = this.deserializers[HandshakeType2.ServerHello];
		finishedDeserializer = this.deserializers[HandshakeType2.Finished];
	}

	protected override HandshakeMessage3 ReadExtension(IBinaryReader reader, MessageHeader header)
	{
		// The cases use the fields cached in the constructor, so the ten known types need no
		// dictionary lookup per message.
		switch (header.MessageType)
		{
		case HandshakeType2.ClientHello:
			return clientHelloDeserializer.DeserializeExtension(reader, header);
		case HandshakeType2.ServerHello:
			return serverHelloDeserializer.DeserializeExtension(reader, header);
		case HandshakeType2.NewSessionTicket:
			return newSessionTicketDeserializer.DeserializeExtension(reader, header);
		case HandshakeType2.EndOfEarlyData:
			return endOfEarlyDataDeserializer.DeserializeExtension(reader, header);
		case HandshakeType2.EncryptedExtensions:
			return encryptedExtensionsDeserializer.DeserializeExtension(reader, header);
		case HandshakeType2.Certificate:
			return certificateDeserializer.DeserializeExtension(reader, header);
		case HandshakeType2.CertificateRequest:
			return certificateRequestDeserializer.DeserializeExtension(reader, header);
		case HandshakeType2.CertificateVerify:
			return certificateVerifyDeserializer.DeserializeExtension(reader, header);
		case HandshakeType2.Finished:
			return finishedDeserializer.DeserializeExtension(reader, header);
		case HandshakeType2.KeyUpdate:
			return keyUpdateDeserializer.DeserializeExtension(reader, header);
		default:
			// Any other type is looked up at call time, and an unregistered type throws
			// KeyNotFoundException.
			return deserializers[header.MessageType].DeserializeExtension(reader, header);
		}
	}
}
