/// <summary>
/// A value paired with the result of the next handshake step, carried along a chain of steps.
/// </summary>
internal class gwx<T1, T2>
{
	public gwx(T1 first, T2 second)
	{
		gex = first;
		_second = second;
	}

	public T1 gex { get; }

	private readonly T2 _second;
}
