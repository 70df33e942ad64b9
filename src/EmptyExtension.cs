/*
 * Represents a handshake extension with no body. It is built either for sending under a given
 * handshake type or from received bytes, which must hold a zero two-byte count and nothing else. A
 * shared ClientHello instance is exposed for reuse.
 */
using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class EmptyExtension : HandshakeExtension, IEquatable<EmptyExtension>
{
	public EmptyExtension(HandshakeType2 packetType) : base(ExtensionType.PostHandshakeAuth,
		packetType, 0)
	{
	}

	public EmptyExtension(ByteSegment<byte> extensionData, HandshakeType2 packetType) : base(ExtensionType.PostHandshakeAuth,
		extensionData, packetType)
	{
		DeserializeRawData();
	}

	public static EmptyExtension Instance => s_instance;

	/// <summary>
	/// Every instance equals every other, since none carries data, and GetHashCode likewise depends
	/// only on the runtime type.
	/// </summary>
	public bool Equals(EmptyExtension other) => true;

	public override bool Equals(object obj)
	{
		if (obj is null)
			return false;

		return obj is EmptyExtension extensionData && Equals(extensionData);
	}

	public override int GetHashCode() => GetType().GetHashCode();

	protected override ushort ComputeDataLength() => 0x0000;

	protected override void WriteData(PacketWriter packetStream) => packetStream.Write((ushort)0);

	private void DeserializeRawData()
	{
		using (IBinaryReader dataReader = BufferPool2.Shared.Rent(Data))
		{
			// Rejects a nonzero count or any byte after it.
			if (dataReader.ReadUInt16() > 0 || !ReaderExtensions.IsAtEnd(dataReader))
				throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
		}
	}

	private static readonly EmptyExtension s_instance = new(
		HandshakeType2.ClientHello);
}
