/*
 * Wraps an int length in a value type that converts back to int wherever an int is expected and
 * can serve as a dictionary key.
 */
using System;

/// <summary>
/// Same wrapper pattern as TagLength; equality and hash depend only on Number.
/// </summary>
internal struct BlockLength : IEquatable<BlockLength>
{
	private int number;

	public BlockLength(int number)
	{
		// Clears every field first, so the struct is fully assigned before the Number setter is
		// called.
		this = default(BlockLength);
		this.Number = number;
	}

	public int Number
	{
		readonly get
		{
			return this.number;
		}
		private set
		{
			this.number = value;
		}
	}

	public static implicit operator int(BlockLength @this)
	{
		return @this.Number;
	}

	public bool Equals(BlockLength other)
	{
		return this.Number == other.Number;
	}

	public override bool Equals(object obj)
	{
		bool flag = obj == null;
		// Null, or a boxed value of any other type, is never equal.
		return !flag && obj is BlockLength && this.Equals((BlockLength)obj);
	}

	public override int GetHashCode()
	{
		// The number is its own hash, so a length of 16 hashes to 16.
		return this.Number;
	}
}
