/// <summary>
/// A value paired with the result of the next handshake step, carried along a chain of steps.
/// </summary>
internal class gwy<T1, T2>
{
	public gwy(T1 first, T2 second)
	{
		qch = first;
		_second = second;
	}

	public T1 qch { get; }

	private readonly T2 _second;
}
