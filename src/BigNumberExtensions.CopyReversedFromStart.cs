internal static partial class BigNumberExtensions
{
    /// <summary>
    /// Does the same reversed copy as CopyReversed, always starting at buffer index 0.
    /// </summary>
    public static void CopyReversedFromStart(
        this BigNumber value,
        byte[] buffer)
    {
        value.CopyReversed(buffer, 0);
    }
}
