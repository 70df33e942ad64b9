/// <summary>
/// A value paired with the result of the next handshake step, carried along a chain of steps.
/// </summary>
internal class ExtensionValue<T1, T2>
{
	public ExtensionValue(T1 first, T2 second)
	{
		First = first;
		Second = second;
	}

	public T1 First { get; }

	public T2 Second { get; }
}
