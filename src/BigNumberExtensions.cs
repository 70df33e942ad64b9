internal static partial class BigNumberExtensions
{
    /// <summary>
    /// Multiplies value into result exponent times, and a zero base returns 0 even for exponent 0,
    /// e.g. 2 to the 3 goes 2, 4, 8.
    /// </summary>
    public static BigNumber Power(
        this BigNumber value,
        BigNumber exponent)
    {
        if (value == 0)
        {
            return 0;
        }
        if (exponent == 0)
        {
            return 1;
        }
        BigNumber result;
        result = 1;
        while (true)
        {
            result *= value;
            if (exponent == 1)
            {
                return result;
            }
            exponent -= 1;
        }
    }
}
