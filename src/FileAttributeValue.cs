using System;
using System.IO;

/// <summary>
/// Holds file attribute flags as a comparable value.
/// </summary>
internal class FileAttributeValue : IEquatable<FileAttributeValue>
{
	/// <summary>
	/// Creates a new instance with the specified attributes
	/// </summary>
	/// <param name="attributes">File attributes</param>
	public FileAttributeValue(FileAttributes attributes)
	{
		Attributes = attributes;
	}

	/// <summary>
	/// Gets the file attributes.
	/// </summary>
	public FileAttributes Attributes { get; private set; }

	/// <summary>
	/// Gets a value indicating whether the read-only flag is set.
	/// </summary>
	public bool IsReadOnly
	{
		get { return (Attributes & FileAttributes.ReadOnly) != 0; }
	}

	public bool Equals(FileAttributeValue other)
	{
		// The cast to object forces a reference null check, so the overloaded == operator is not
		// called here and cannot recurse.
		if ((object)other == null)
			return false;
		if (ReferenceEquals(this, other))
			return true;
		return Attributes == other.Attributes;
	}

	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;
		if (ReferenceEquals(this, obj))
			return true;
		// Exact type match keeps equality symmetric if a subclass is ever compared with a base
		// instance.
		if (obj.GetType() != GetType())
			return false;
		return Equals((FileAttributeValue)obj);
	}

	public override int GetHashCode()
	{
		// Equal values always give equal hashes because the hash is the raw flag bits.
		return (int)Attributes;
	}

	public static bool operator ==(FileAttributeValue left, FileAttributeValue right)
	{
		// The static object.Equals handles two nulls as equal and one null as unequal before
		// calling the virtual Equals.
		return Equals(left, right);
	}

	public static bool operator !=(FileAttributeValue left, FileAttributeValue right)
	{
		return !Equals(left, right);
	}

	public override string ToString()
	{
		return StringFormatter.Format("FileAttributes: {0}", Attributes);
	}
}
