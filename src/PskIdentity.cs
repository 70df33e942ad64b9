using System;

// ReSharper disable InconsistentNaming

internal struct PskIdentity : IEquatable<PskIdentity>
{
	/// <summary>
	/// If <paramref name="identity"/> is <see langword="null"/> (provided as <see langword="default"/>).
	/// <br/>- or -<br/>
	/// If <paramref name="identity"/>'s length is <c>zero</c> (too short) or is greater than
	/// an unsigned 16-bit integer.
	/// </summary>
	public PskIdentity(ByteSegment<byte> identity, uint obfuscatedTicketAge)
	{
		// A default-constructed ByteSegment is treated as null and is rejected before the length
		// check.
		if (identity.IsNull)
			throw new ArgumentException("identity");

		int identityValue = identity.Length;
		// The identity must fit its 16-bit length prefix, so 1 to 65535 bytes are accepted; an
		// empty identity is refused.
		if (identityValue < 1 || identityValue > ushort.MaxValue)
			throw new ArgumentException("identity");

		Identity = identity;
		ObfuscatedTicketAge = obfuscatedTicketAge;
		// IsValid separates a constructed value from a default struct, which has it false and
		// cannot be encoded.
		IsValid = true;
	}

	[field: SensitiveData]
	public bool IsValid { get; }

	/// <summary>
	/// Identity (valid for the server) the client cached as session resumption capable.
	/// </summary>
	[field: SensitiveData]
	public ByteSegment<byte> Identity { get; }

	/// <summary>
	/// <see cref="uint"/> counter of the Identity's age to help obfuscation.
	/// </summary>
	[field: SensitiveData]
	public uint ObfuscatedTicketAge { get; }

	/// <summary>
	/// IsValid is not compared, so a default instance and a built one differ only through Identity
	/// and age.
	/// </summary>
	public bool Equals(PskIdentity other) => Identity.Equals(other.Identity) && ObfuscatedTicketAge == other.ObfuscatedTicketAge;

	public override bool Equals(object obj)
	{
		if (obj is null)
			return false;

		return obj is PskIdentity data && Equals(data);
	}

	/// <summary>
	/// Example: a 10-byte identity encodes to 2 + 10 + 4 = 16 bytes.
	/// </summary>
	public override int GetHashCode() => Identity.GetHashCode() * 397 ^ (int)ObfuscatedTicketAge;

	/// <summary>
	/// Throws for a default struct rather than returning a length for data that cannot be written.
	/// </summary>
	public int GetEncodedLength()
	{
		EnsureIsInitialized();

		// 2-byte length + n identity content + 4-byte uint32 for the age
		return sizeof(ushort) + Identity.Length + sizeof(uint);
	}

	public void WriteTo(PacketWriter stream)
	{
		if (stream == null)
			throw new ArgumentNullException(nameof(stream));

		EnsureIsInitialized();

		// Write order matches Read: 16-bit length, identity bytes, then the 32-bit age.
		stream.Write((ushort)Identity.Length);
		SegmentExtensions2.WriteSegment(stream, Identity);
		stream.Write(ObfuscatedTicketAge);
	}

	public static PskIdentity Read(IBinaryReader bigEndianDataReader)
	{
		if (bigEndianDataReader == null)
			throw new ArgumentNullException(nameof(bigEndianDataReader));

		ushort identityLength = bigEndianDataReader.ReadUInt16();
		// A zero length read here reaches the constructor and is rejected there.
		ByteSegment<byte> identity = bigEndianDataReader.ReadBinary(identityLength);
		uint obfuscatedTicketAge = bigEndianDataReader.ReadUInt32();

		return new PskIdentity(identity, obfuscatedTicketAge);
	}

	[SensitiveData]
	public static Func<IBinaryReader, PskIdentity> Reader =
		Read;

	private void EnsureIsInitialized()
	{
		if (!IsValid)
			ExceptionHelper2.ThrowInvalidObject<PskIdentity>();
	}
}
