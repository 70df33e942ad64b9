/// <summary>
/// A value paired with the result of the next handshake step, carried along a chain of steps.
/// </summary>
internal class PairValue<T1, T2>
{
	public PairValue(T1 first, T2 second)
	{
		First = first;
		Second = second;
	}

	public T1 First { get; }

	public T2 Second { get; }

	public T2 inv => Second;
}
