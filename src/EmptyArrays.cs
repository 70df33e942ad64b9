/// <summary>
/// Shared empty arrays.
/// </summary>
internal static class EmptyArrays
{
    public static readonly byte[] Bytes = new byte[0];

    public static readonly byte[] ylp = Bytes;
}
