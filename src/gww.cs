/// <summary>
/// A value paired with the result of the next handshake step, carried along a chain of steps.
/// </summary>
internal class gww<T1, T2>
{
	public gww(T1 first, T2 second)
	{
		njl = first;
		_second = second;
	}

	public T1 njl { get; }

	private readonly T2 _second;
}
