using System;

/// <summary>
/// Holds an opaque value of 32 to 255 bytes, which is written with a one-byte length prefix.
/// </summary>
internal struct OpaqueValue : IEquatable<OpaqueValue>
{
	public OpaqueValue(ByteSegment<byte> value)
	{
		if (value.IsNull)
			throw new ArgumentException("value");

		// The bounds keep the length within the one-byte prefix and reject values shorter than 32
		// bytes.
		if (value.Length < 32 || value.Length > 255)
			throw new ArgumentException("value");

		m_value = value;
		m_hasValue = true;
	}

	public ByteSegment<byte> Value => m_value;

	public bool HasValue => m_hasValue;

	public bool Equals(OpaqueValue other) => Value.Equals(other.Value);

	public override bool Equals(object obj)
	{
		if (obj is null)
			return false;

		return obj is OpaqueValue value && Equals(value);
	}

	public override int GetHashCode() => Value.GetHashCode();

	/// <summary>
	/// Example: a 32-byte value encodes to 33 bytes.
	/// </summary>
	public int GetEncodedLength()
	{
		EnsureIsInitialized();

		// Info: Extra byte is from encoding the length of the array to hold a value from 32 to 255
		return 1 + Value.Length;
	}

	public void WriteTo(PacketWriter packetStream)
	{
		if (packetStream == null)
			throw new ArgumentNullException(nameof(packetStream));

		EnsureIsInitialized();

		packetStream.Write((byte)m_value.Length);
		SegmentExtensions2.WriteSegment(packetStream, m_value);
	}

	public static OpaqueValue Read(IBinaryReader bigEndianDataReader)
	{
		if (bigEndianDataReader == null)
			throw new ArgumentNullException(nameof(bigEndianDataReader));

		byte length = bigEndianDataReader.ReadByte();

		// A length byte below 32 reads successfully but fails in the constructor.
		return new OpaqueValue(bigEndianDataReader.ReadBinary(length));
	}

	[SensitiveData]
	public static Func<IBinaryReader, OpaqueValue> Reader = Read;

	private void EnsureIsInitialized()
	{
		if (HasValue == false)
			ExceptionHelper2.ThrowInvalidObject<OpaqueValue>();
	}

	[SensitiveData]
	private readonly bool m_hasValue;
	[SensitiveData]
	private readonly ByteSegment<byte> m_value;
}
