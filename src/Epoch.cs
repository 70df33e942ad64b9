using System;

/// <summary>
/// Same wrapper pattern as RecordSequence; equality and hash depend only on Number.
/// </summary>
internal struct Epoch : IEquatable<Epoch>
{
	private int number;

	public Epoch(int number)
	{
		this = default(Epoch);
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

	public static implicit operator int(Epoch @this)
	{
		return @this.Number;
	}

	public bool Equals(Epoch other)
	{
		return this.Number == other.Number;
	}

	public override bool Equals(object obj)
	{
		bool flag = obj == null;
		return !flag && obj is Epoch && this.Equals((Epoch)obj);
	}

	public override int GetHashCode()
	{
		return this.Number;
	}
}
