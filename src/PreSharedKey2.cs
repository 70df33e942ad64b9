/*
 * Models a pre-shared key offer: a list of identities and a list of binders, each held as
 * OneOrMany so that a single entry needs no array. The constructor checks every list, and Read
 * also goes through it, so every initialized instance has non-empty lists of equal count with
 * valid identities and binders that have values. On the wire the offer is a 2-byte identities
 * length, the identities, a 2-byte binders length and the binders. GetTotalLength,
 * GetBindersSectionLength and WriteTo all derive these lengths from the items' encoded lengths.
 */
using System;

internal struct PreSharedKey2 : IEquatable<PreSharedKey2>
{
	public const string IdentitiesBindersLengthMessage = "Identities and binders should have same length.";

	[SensitiveData]
	private OneOrMany<PskIdentity> _identities;

	[SensitiveData]
	private OneOrMany<OpaqueValue> _binders;

	[SensitiveData]
	private bool _isInitialized;

	public OneOrMany<PskIdentity> Identities => _identities;

	public OneOrMany<OpaqueValue> Binders => _binders;

	public bool IsInitialized => _isInitialized;

	public PreSharedKey2(OneOrMany<PskIdentity> identities, OneOrMany<OpaqueValue> binders)
	{
		// Each list is checked by its shape: an empty list fails, a single item is tested
		// directly, and an array is scanned item by item.
		if (identities.IsEmpty || (identities.IsSingle && !identities.SingleItem.IsValid) || (identities.IsArray && !AreIdentitiesValid(identities)))
		{
			throw new ArgumentException("identities");
		}
		if (binders.IsEmpty || (binders.IsSingle && !binders.SingleItem.HasValue) || (binders.IsArray && !AreBindersValid(binders)))
		{
			throw new ArgumentException("binders");
		}
		// The counts must match, so a parsed offer with two identities and one binder fails here
		// even though each list is valid on its own.
		if (identities.Count != binders.Count)
		{
			throw new ArgumentException(IdentitiesBindersLengthMessage);
		}
		_identities = identities;
		_binders = binders;
		_isInitialized = true;
	}

	private static bool AreIdentitiesValid(OneOrMany<PskIdentity> identities)
	{
		using (OneOrMany<PskIdentity>.OneOrManyEnumerator enumerator = identities.CreateEnumerator())
		{
			while (enumerator.MoveNext())
			{
				PskIdentity current = enumerator.Current;
				if (!current.IsValid)
				{
					return false;
				}
			}
		}
		return true;
	}

	private static bool AreBindersValid(OneOrMany<OpaqueValue> binders)
	{
		using (OneOrMany<OpaqueValue>.OneOrManyEnumerator enumerator = binders.CreateEnumerator())
		{
			while (enumerator.MoveNext())
			{
				OpaqueValue current = enumerator.Current;
				if (!current.HasValue)
				{
					return false;
				}
			}
		}
		return true;
	}

	public bool Equals(PreSharedKey2 other)
	{
		if (!Identities.Equals(other.Identities))
		{
			return false;
		}
		return Binders.Equals(other.Binders);
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
		{
			return false;
		}
		if (obj is PreSharedKey2)
		{
			return Equals((PreSharedKey2)obj);
		}
		return false;
	}

	public override int GetHashCode()
	{
		return Identities.GetHashCode() * 397 ^ Binders.GetHashCode();
	}

	public int GetTotalLength()
	{
		if (!IsInitialized)
		{
			ExceptionHelper2.ThrowInvalidObject<PreSharedKey2>();
		}
		// This adds the two 2-byte length prefixes. For identities encoding to 10 and 12 bytes and
		// two 33-byte binders, the total is 2 + 22 + 2 + 66 = 92.
		return 2 + GetIdentitiesLength() + 2 + GetBindersLength();
	}

	public void WriteTo(PacketWriter writer)
	{
		if (writer == null)
		{
			throw new ArgumentNullException("stream");
		}
		EnsureInitialized();
		WriteIdentities(writer);
		// The binders length is recomputed here and must come before the binder items, which is
		// the layout Read expects.
		writer.WriteUInt16(GetBindersLength());
		if (_binders.IsSingle)
		{
			OpaqueValue binder = _binders.SingleItem;
			binder.WriteTo(writer);
			return;
		}
		using (OneOrMany<OpaqueValue>.OneOrManyEnumerator enumerator = Binders.CreateEnumerator())
		{
			while (enumerator.MoveNext())
			{
				OpaqueValue current = enumerator.Current;
				current.WriteTo(writer);
			}
		}
	}

	public static PreSharedKey2 Read(IBinaryReader reader)
	{
		if (reader == null)
		{
			throw new ArgumentNullException("bigEndianDataReader");
		}
		ushort num = reader.ReadUInt16();
		// These bounds apply to the byte length of the identities section, and that byte length is
		// passed to ReadList together with the item reader.
		if (num < 7 || num > 65535)
		{
			throw new Rebex.Net.Tls13.Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
		}
		var identities = ReaderExtensions.ReadList<PskIdentity>(reader, PskIdentity.Reader, num);
		ushort num2 = reader.ReadUInt16();
		if (num2 < 33 || num2 > ushort.MaxValue)
		{
			throw new Rebex.Net.Tls13.Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
		}
		var binders = ReaderExtensions.ReadList<OpaqueValue>(reader, OpaqueValue.Reader, num2);
		// Parsed lists go through the constructor, so data from the wire gets the same item checks
		// and equal-count check.
		return new PreSharedKey2((OneOrMany<PskIdentity>)identities, (OneOrMany<OpaqueValue>)binders);
	}

	public int GetBindersSectionLength()
	{
		// This is the binders section alone, with its prefix. With the two 33-byte binders above,
		// it is 2 + 66 = 68.
		return 2 + GetBindersLength();
	}

	private void WriteIdentities(PacketWriter writer)
	{
		writer.WriteUInt16(GetIdentitiesLength());
		if (_identities.IsSingle)
		{
			PskIdentity identity = _identities.SingleItem;
			identity.WriteTo(writer);
			return;
		}
		PskIdentity[] items = _identities.Items;
		for (int i = 0; i < items.Length; i++)
		{
			items[i].WriteTo(writer);
		}
	}

	private void EnsureInitialized()
	{
		if (!IsInitialized)
		{
			ExceptionHelper2.ThrowInvalidObject<PreSharedKey2>();
		}
	}

	private ushort GetBindersLength()
	{
		if (_binders.IsSingle)
		{
			OpaqueValue binder = _binders.SingleItem;
			return (ushort)binder.GetEncodedLength();
		}
		int num = 0;
		OpaqueValue[] items = _binders.Items;
		for (int i = 0; i < items.Length; i++)
		{
			num += items[i].GetEncodedLength();
		}
		return (ushort)num;
	}

	private ushort GetIdentitiesLength()
	{
		if (_identities.IsSingle)
		{
			PskIdentity identity = _identities.SingleItem;
			return (ushort)identity.GetEncodedLength();
		}
		int num = 0;
		PskIdentity[] items = _identities.Items;
		for (int i = 0; i < items.Length; i++)
		{
			num += items[i].GetEncodedLength();
		}
		return (ushort)num;
	}
}
