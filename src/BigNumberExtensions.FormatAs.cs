internal static partial class BigNumberExtensions
{
    /// <summary>
    /// Maps x to lower-cased ToString output, X to upper-cased, d or D to base-10 digits, and any
    /// other format, including null, to plain ToString.
    /// </summary>
    public static string FormatAs(
        this BigNumber value,
        string format)
    {
        if (format == "x")
        {
            return value.ToString().ToLower();
        }
        if (format == "X")
        {
            return value.ToString().ToUpper();
        }
        if (format == "d" || format == "D")
        {
            return value.FormatDecimal();
        }
        return value.ToString();
    }
    private static string FormatDecimal(
        this BigNumber value)
    {
        // Zero is handled up front because the loop below never runs for it and would leave an
        // empty string.
        if (value == 0)
        {
            return "0";
        }
        System.Text.StringBuilder builder;
        builder = new System.Text.StringBuilder();
        // Negative input is replaced by value.pno() before the loop, which runs only while value
        // is positive, and a leading minus is added afterwards.
        var negative = value < 0;
        if (negative)
        {
            value = value.pno();
        }
        while (value > 0)
        {
            BigNumber remainder;
            // Each pnt call replaces value and yields a remainder whose text is prepended, so the
            // last remainder produced ends up first.
            BigNumber.pnt(value, 10, out value, out remainder);
            builder.Insert(0, remainder.ToString());
        }
        if (negative)
        {
            builder.Insert(0, "-");
        }
        return builder.ToString();
    }
}
