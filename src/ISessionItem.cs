/*
 * Pairs a binding specification with a byte payload and compares items by value: two items are
 * equal when their specifications are equal and their bytes match element by element. The factory
 * methods either build the payload by putting the specification's ASCII prefix in front of the
 * caller's data, or use the shared empty byte array.
 */
using System;
using System.Linq;

public sealed class ISessionItem : IEquatable<ISessionItem>
{
	public ISessionItem(ClientRole type, byte[] bindingData)
		: this(SessionKey.FromType(type), bindingData)
	{
	}

	internal ISessionItem(SessionKey specification, byte[] bindingData)
	{
		if (specification == null)
			throw new ArgumentNullException("specification");

		if (bindingData == null)
			throw new ArgumentNullException("bindingData");

		Specification = specification;
		BindingData = bindingData;
	}

	public ClientRole Type
	{
		get { return Specification.BindingType; }
	}

	internal SessionKey Specification { get; private set; }

	public byte[] BindingData { get; private set; }

	public bool IsEmpty
	{
		get { return BindingData.Length == 0; }
	}

	public bool Equals(ISessionItem other)
	{
		if (other == null)
			return false;

		if (ReferenceEquals(this, other))
			return true;

		if (Specification.Equals(other.Specification))
			return BindingData.SequenceEqual(other.BindingData);

		return false;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;

		if (ReferenceEquals(this, obj))
			return true;

		if (obj is ISessionItem)
			return Equals((ISessionItem)obj);

		return false;
	}

	public override int GetHashCode()
	{
		// Hashes the byte contents rather than the array reference, so items built from separate
		// but identical arrays hash alike, matching Equals.
		var bindingHash = new HashCode();
		bindingHash.AddBytes(BindingData);
		return (Specification.GetHashCode() * 397) ^ bindingHash.ToHashCode();
	}

	public override string ToString()
	{
		return StringFormatter.Format("Specification: {0}, IsEmpty: {1}", Specification, IsEmpty);
	}

	internal static ISessionItem CreateWithData(SessionKey specification, byte[] data)
	{
		var prefix = specification.PrefixBytes;
		// For a TlsUnique specification, the 11-byte prefix plus 12 data bytes gives a 23-byte
		// array, with the prefix at index 0 and the data from index 11.
		var bindingData = new byte[prefix.Length + data.Length];
		prefix.CopyTo(bindingData, 0);
		data.CopyTo(bindingData, prefix.Length);
		return new ISessionItem(specification, bindingData);
	}

	internal static ISessionItem CreateWithoutData(SessionKey specification)
	{
		return new ISessionItem(specification, EmptyArrays.Bytes);
	}
}
