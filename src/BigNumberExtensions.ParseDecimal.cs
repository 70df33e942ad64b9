internal static partial class BigNumberExtensions
{
    /// <summary>
    /// Accepts only ASCII digits, with no sign or whitespace, and returns 0 for an empty string,
    /// e.g. "42" gives 0*10+4=4, then 4*10+2=42.
    /// </summary>
    public static BigNumber ParseDecimal(
        string text)
    {
        BigNumber result;
        result = 0;
        int index;
        index = 0;
        char digit;
        while (index < text.Length)
        {
            digit = text[index];
            if (digit < '0' || digit > '9')
            {
                throw new System.FormatException("Not a base10 number.");
            }
            result = result * 10 + (digit - '0');
            index++;
        }
        return result;
    }
}
