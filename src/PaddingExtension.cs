/*
 * Models a padding extension by a single length, where PaddingLength counts four bytes beyond the
 * zero-filled data. A length of zero leaves the extension out, because IsIncluded is false and
 * ComputeEncodedLength yields null. Parsing sets the length to the received data count plus four,
 * so writing after reading reproduces the same size.
 */
using System;
using System.Buffers;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class PaddingExtension : HandshakeExtension, IEquatable<PaddingExtension>
{
	private ushort m_length;

	public PaddingExtension(ushort paddingLength, HandshakeType2 packetType)
		: base(ExtensionType.Padding, packetType)
	{
		m_length = paddingLength;
	}

	public PaddingExtension(ByteSegment<byte> extensionData,
		HandshakeType2 packetType)
		: base(ExtensionType.Padding, extensionData, packetType)
	{
		DeserializeRawData();
	}

	public bool HasPadding => m_length > 0;

	public ushort PaddingLength => m_length;

	public ushort TotalLength
	{
		get
		{
			if (!HasPadding)
				return 0;

			// Lengths 1 to 3 are raised to 4, the smallest size this extension reports.
			return Math.Max((ushort)4, PaddingLength);
		}
	}

	public ushort PaddingDataLength
	{
		get
		{
			if (!HasPadding || PaddingLength <= 4)
				return 0;

			// Example: PaddingLength 10 gives 6 zero bytes of data.
			return (ushort)(PaddingLength - 4);
		}
	}

	public override bool IsIncluded => HasPadding;

	public void SetPaddingLength(ushort paddingLength) => m_length = paddingLength;

	protected override ushort? ComputeEncodedLength()
	{
		if (!HasPadding)
			return null;

		return base.ComputeEncodedLength();
	}

	protected override ushort ComputeDataLength() => PaddingDataLength;

	protected override void WriteData(PacketWriter packetStream)
	{
		var packetStreamWriter = packetStream;

		packetStreamWriter.Write(PaddingDataLength);

		if (PaddingDataLength == 0)
			return;

		// The pool may hand back a longer array, so the segment is cut to exactly
		// PaddingDataLength bytes. It is cleared before writing because rented arrays can hold
		// earlier contents.
		ByteSegment<byte> padding = ArrayExtensions.AsSpan(ArrayPool<byte>.Shared.Rent(PaddingDataLength), 0, PaddingDataLength);
		try
		{
			ArrayFactory.Clear(padding);
			SegmentExtensions2.WriteSegment(packetStream, padding);
		}
		finally
		{
			if (!padding.IsNull)
				ArrayPool<byte>.Shared.Return(padding.Array, false);
		}
	}

	private void DeserializeRawData()
	{
		using (IBinaryReader dataReader = BufferPool2.Shared.Rent(Data))
		{
			ushort length = dataReader.ReadUInt16();
			dataReader.Skip(length);
			// Example: a received count of 6 restores PaddingLength 10, the value that would have
			// produced it.
			m_length = (ushort)(length + 4);

			if (!ReaderExtensions.IsAtEnd(dataReader))
				throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
		}
	}

	public bool Equals(PaddingExtension other)
	{
		PaddingExtension extensionData = other;

		if (extensionData is null)
			return false;

		if (ReferenceEquals(this, extensionData))
			return true;

		return base.Equals(other) && m_length == other.m_length;
	}

	public override bool Equals(object obj)
	{
		if (obj is null)
			return false;

		if (ReferenceEquals(this, obj))
			return true;

		return obj.GetType() == GetType() && Equals((PaddingExtension)obj);
	}

	public override int GetHashCode() => base.GetHashCode() * 397 ^ m_length.GetHashCode();
}
