using System;
<<<<<<< HEAD

/// <summary>
/// A value shared between threads: read with Value, replaced with Set, or replaced only when a
/// condition on the current value holds (TrySet).
/// </summary>
internal sealed class ResultCell<T>
{
    private readonly object sync = new object();
    private T value;

    public ResultCell()
    {
    }

    public ResultCell(T value)
    {
        this.value = value;
    }

    public T Value
    {
        get
        {
            lock (sync)
                return value;
        }
    }

    public void Set(T newValue)
    {
        lock (sync)
            value = newValue;
    }

    /// <summary>
    /// Stores newValue when condition(current, newValue) is true; tells whether it did.
    /// </summary>
    public bool TrySet(T newValue, Func<T, T, bool> condition)
    {
        lock (sync)
        {
            if (!condition(value, newValue))
                return false;

            value = newValue;
            return true;
        }
    }

    public static explicit operator T(ResultCell<T> cell) => cell.Value;
=======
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
>>>>>>> tls13/main
}
