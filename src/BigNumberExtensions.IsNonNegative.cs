internal static partial class BigNumberExtensions
{
    /// <summary>
    /// True exactly when the qao flag of value is false.
    /// </summary>
    public static bool IsNonNegative(this BigNumber value)
    {
        return !value.qao;
    }
}
