/*
 * Holds one key share: a named group and its key exchange bytes, encoded as the group code, a
 * 2-byte key length, then the key. A default instance has IsInitialized false and cannot be
 * written. Entries made by the constructor or by ReadKeyShare are always initialized and never
 * hold a null segment.
 */
using System;

internal struct KeyShareEntry : IEquatable<KeyShareEntry>
{
	[SensitiveData]
	private NamedGroup2 _group;

	[SensitiveData]
	private ByteSegment<byte> _keyExchange;

	[SensitiveData]
	private bool _isInitialized;

	public KeyShareEntry(NamedGroup2 group, ByteSegment<byte> keyExchange)
	{
		if (keyExchange.IsNull)
		{
			throw new ArgumentNullException("keyExchange");
		}
		_group = group;
		_keyExchange = keyExchange;
		_isInitialized = true;
	}

	public NamedGroup2 Group => _group;

	public ByteSegment<byte> KeyExchange => _keyExchange;

	public bool IsInitialized => _isInitialized;

	public ushort GetKeyShareLength()
	{
		// Two bytes for the group plus two for the length prefix, so a 32-byte key gives 36.
		return (ushort)(4 + KeyExchange.Count);
	}

	public void WriteKeyShare(PacketWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("stream");
		}
		// A default-constructed entry has no group or key to write, so it is refused before any
		// bytes are emitted.
		if (!IsInitialized)
		{
			ExceptionHelper2.ThrowInvalidObject<KeyShareEntry>();
		}
		writer.WriteUInt16((ushort)Group);
		writer.WriteUInt16((ushort)KeyExchange.Count);
		SegmentExtensions2.WriteSegment(writer, KeyExchange);
	}

	public static KeyShareEntry ReadKeyShare(IBinaryReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("bigEndianReader");
		}
		ushort num = reader.ReadUInt16();
		ushort num2 = reader.ReadUInt16();
		// A zero-length key is rejected before the segment is read, so parsed entries always hold
		// at least one key byte.
		if (num2 < 1 || num2 > ushort.MaxValue)
		{
			throw new Rebex.Net.Tls13.Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
		}
		ByteSegment<byte> keyExchange = reader.ReadSegment(num2);
		return new KeyShareEntry((NamedGroup2)num, keyExchange);
	}

	public bool Equals(KeyShareEntry other)
	{
		if (IsInitialized == other.IsInitialized && Group == other.Group)
		{
			return KeyExchange.Equals(other.KeyExchange);
		}
		return false;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (obj is KeyShareEntry)
		{
			return Equals((KeyShareEntry)obj);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return ((IsInitialized.GetHashCode() * 397) ^ (ushort)Group) * 397 ^ KeyExchange.GetHashCode();
	}
}
