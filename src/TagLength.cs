using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Wraps an int so tag lengths are not mixed up with other integers, while the implicit
/// conversion still lets them be used as numbers.
/// </summary>
internal struct TagLength : IEquatable<TagLength>
{
	private int value;

	public TagLength(int value)
	{
		this = default(TagLength);
		this.Value = value;
	}

	public int Value
	{
		readonly get
		{
			return this.value;
		}
		private set
		{
			this.value = value;
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static implicit operator int(TagLength @this)
	{
		return @this.Value;
	}

	public bool Equals(TagLength other)
	{
		return this.Value == other.Value;
	}

	public override bool Equals(object obj)
	{
		bool flag = obj == null;
		return !flag && obj is TagLength && this.Equals((TagLength)obj);
	}

	public override int GetHashCode()
	{
		// The hash is the value itself, so equal sequences always hash alike.
		return this.Value;
	}
}
