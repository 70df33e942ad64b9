using System;
using System.Threading;

/// <summary>
/// A reference that threads read and replace atomically.
/// </summary>
internal class ResultCell<T> where T : class
{
	private T _value;

	public ResultCell()
	{
	}

	public ResultCell(T value)
	{
		_value = value;
	}

	public T Value => Volatile.Read(ref _value);

	public void Set(T value) => Volatile.Write(ref _value, value);

	/// <summary>
	/// Stores the value when the predicate accepts the current and the new value; returns whether
	/// it was stored. The predicate may run more than once when other threads change the value.
	/// </summary>
	public bool TrySet(T value, Func<T, T, bool> predicate)
	{
		if (predicate == null) throw new ArgumentNullException(nameof(predicate));

		while (true)
		{
			T current = Volatile.Read(ref _value);
			if (!predicate(current, value))
				return false;
			if (ReferenceEquals(Interlocked.CompareExchange(ref _value, value, current), current))
				return true;
		}
	}
}
