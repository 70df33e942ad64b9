/*
 * Reads and writes ServerHello message bodies, with the reader and writer sharing one fixed field
 * order.
 */
using System.Collections.Generic;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class ServerHelloReader : ExtensionsDeserializerBase<ServerHelloMessage2>
{
    public ServerHelloReader(ExtensionMessagesRules rules, BigEndianReaderPool readerPool) : base(rules, readerPool)
    {
    }

    protected override ServerHelloMessage2 ReadExtension(IBinaryReader reader, MessageHeader header)
    {
        // Field order: a 2-byte version, 32 random bytes, a 1-byte session ID length and that many
        // bytes, a 2-byte cipher suite, a 1-byte compression method, then the extension list.
        ProtocolVersion3 version = (ProtocolVersion3)reader.ReadUInt16();
        byte[] random = reader.ReadBytes(32);
        byte sessionIdLength = reader.ReadByte();
        ByteSegment<byte> sessionId = reader.ReadSegment(sessionIdLength);
        ushort cipherSuite = reader.ReadUInt16();
        byte compressionMethod = reader.ReadByte();
        IExtensionCollection extensions = this.ReadExtensionList(reader, header);

        ServerHelloMessage2 result = new ServerHelloMessage2(header, version, (ByteSegment<byte>)random, sessionId, compressionMethod, cipherSuite, extensions);

        // When a supported versions value is present, the message is returned without the
        // per-extension check below.
        Optional<ProtocolVersion3> supportedVersions = result.GetSupportedVersions();
        if (supportedVersions.HasValue)
            return result;

        using (IEnumerator<HandshakeExtension> enumerator = result.Extensions.GetEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ExtensionType extensionType = enumerator.Current.ExtensionType;
                // Otherwise Rules must allow each extension for this header. The first one that is
                // not allowed throws Tls13SemanticException, with a message naming its type.
                if (!Rules.IsExtensionAllowedFor(header, extensionType))
                    throw new Tls13SemanticException(StringFormatter.Format(UnexpectedExtensionMessage, extensionType));
            }
        }

        return result;
    }
}

internal class ServerHelloWriter : MessageSerializerBase<ServerHelloMessage2>
{
    protected override void WriteBody(PacketWriter writer, ServerHelloMessage2 message)
    {
        writer.WriteUInt16((ushort)message.Version);
        // The random is written without a length prefix, because the reader takes a fixed 32
        // bytes.
        SegmentExtensions2.WriteSegment(writer, message.Random);
        // The length is cast to byte, so it matches the reader's one-byte prefix only for session
        // IDs of at most 255 bytes.
        writer.WriteByte((byte)message.SessionId.Length);
        SegmentExtensions2.WriteSegment(writer, message.SessionId);
        writer.WriteUInt16(message.CipherSuite);
        writer.WriteByte(message.CompressionMethod);
        this.WriteExtensions(writer, message);
    }

    public ServerHelloWriter()
    {
    }
}
