/// <summary>
/// A value paired with the result of the next handshake step, carried along a chain of steps.
/// </summary>
internal class gwz<T1, T2>
{
	public gwz(T1 first, T2 second)
	{
		_first = first;
		jhz = second;
	}

	private readonly T1 _first;

	public T2 jhz { get; }
}
