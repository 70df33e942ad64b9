using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Wraps an int so sequence values are not mixed up with other integers, while the implicit
/// conversion still lets them be used as numbers.
/// </summary>
internal struct RecordSequence : IEquatable<RecordSequence>
{
	private int value;

	public RecordSequence(int value)
	{
		this = default(RecordSequence);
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
	public static implicit operator int(RecordSequence @this)
	{
		return @this.Value;
	}

	public bool Equals(RecordSequence other)
	{
		return this.Value == other.Value;
	}

	public override bool Equals(object obj)
	{
		bool flag = obj == null;
		return !flag && obj is RecordSequence && this.Equals((RecordSequence)obj);
	}

	public override int GetHashCode()
	{
		// The hash is the value itself, so equal sequences always hash alike.
		return this.Value;
	}
}
