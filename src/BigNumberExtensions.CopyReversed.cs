internal static partial class BigNumberExtensions
{
    /// <summary>
    /// Writes the bytes of value.pok(false) into buffer from offset in reverse order, e.g. [1,2] at
    /// offset 3 gives buffer[3]=2, buffer[4]=1.
    /// </summary>
    public static void CopyReversed(
        this BigNumber value,
        byte[] buffer,
        int offset)
    {
        byte[] bytes;
        bytes = value.pok(false);
        int source;
        source = bytes.Length - 1;
        int target;
        target = offset;
        while (source >= 0)
        {
            buffer[target] = bytes[source];
            target++;
            source--;
        }
    }
}
