using static System.Runtime.CompilerServices.MethodImplOptions;

using System;

/// <summary>
/// Conversions between .NET values and their OLE Automation representations.
/// </summary>
internal static class OleConverter
{
    #region type DateTime

    /// <summary>Converts an OLE Automation date given as <c>double</c> to <c>System.DateTime</c>.</summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The result of the conversion.</returns>
    public static DateTime ToDateTime(double value)
    {
        // FromOADate counts days from 30 December 1899 and keeps the fraction as time of day, so
        // 1.5 gives 31 December 1899 at 12:00. Values outside the OLE range throw
        // ArgumentException.
        return DateTime.FromOADate(value);
    }

    /// <summary>Converts <c>System.DateTime</c> to an OLE Automation date given as <c>double</c>.</summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The result of the conversion.</returns>
    public static double ToOleDate(DateTime value)
    {
        // ToOADate maps DateTime.MinValue to 0 instead of a negative day count.
        return value.ToOADate();
    }

    #endregion

    #region type decimal

    /// <summary>Converts an OLE Automation currency given as <c>long</c> to <c>decimal</c>.</summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The result of the conversion.</returns>
    public static decimal ToDecimal(long value)
    {
        // An OLE currency is a value scaled by 10000, so 12345 gives 1.2345m.
        return decimal.FromOACurrency(value);
    }

    /// <summary>Converts <c>decimal</c> to an OLE Automation currency given as <c>long</c>.</summary>
    /// <param name="value">The value to convert.</param>
    /// <returns>The result of the conversion.</returns>
    public static long ToCurrency(decimal value)
    {
        // This throws OverflowException when the value times 10000 does not fit in a long.
        return decimal.ToOACurrency(value);
    }

    #endregion
}
