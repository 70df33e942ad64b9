/// <summary>
/// A value paired with the result of the next handshake step, carried along a chain of steps.
/// </summary>
internal class gwv<T1, T2>
{
	public gwv(T1 first, T2 second)
	{
		hny = first;
		hnz = second;
	}

	public T1 hny { get; }

	public T2 hnz { get; }
}
