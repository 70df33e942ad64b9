/// <summary>
/// A handled value paired with the value that follows from it.
/// </summary>
internal readonly struct ExtensionValue<TFirst, TSecond>
{
    public ExtensionValue(TFirst first, TSecond second)
    {
        First = first;
        Second = second;
    }

    public TFirst First { get; }

    public TSecond Second { get; }
}
