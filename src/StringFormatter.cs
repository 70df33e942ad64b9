/*
 * Thin helpers over string.Format, string.Join, int.TryParse and hex output; every formatting
 * overload except FormatUi goes through Format, which fixes the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// String helpers. Formatting is culture invariant unless the name says otherwise (FormatUi).
/// </summary>
internal static class StringFormatter
{
    /// <summary>
    /// Under a comma-decimal culture 1.5 would print as "1,5"; the invariant culture keeps "1.5".
    /// </summary>
    public static string Format(string format, params object[] args) => string.Format(CultureInfo.InvariantCulture, format, args);

    public static string FormatInvariant(string format, params object[] args) => Format(format, args);

    /// <summary>
    /// The value is wrapped as the only element of args and fills {0}, even when it is an array.
    /// </summary>
    public static string FormatValue(string format, object value) => Format(format, value);

    public static string FormatValues(string format, params object[] args) => Format(format, args);

    public static string xhf(string format, params object[] args) => Format(format, args);

    public static string xhg(string format, params object[] args) => Format(format, args);

    public static string xhh(string format, params object[] args) => Format(format, args);

    public static string xhi(string format, params object[] args) => Format(format, args);

    /// <summary>
    /// Formats with the current culture, for text shown to the user.
    /// </summary>
    public static string FormatUi(string format, params object[] args) => string.Format(CultureInfo.CurrentCulture, format, args);

    public static bool IsNullOrEmpty(string value) => string.IsNullOrEmpty(value);

    public static string Join<T>(string separator, IEnumerable<T> values) => string.Join(separator, values);

    /// <summary>
    /// A leading sign and surrounding whitespace are accepted; on failure value is 0.
    /// </summary>
    public static bool TryParseInt(string text, out int value) => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Lowercase hex digits, two per byte.
    /// </summary>
    public static string ToHex(byte[] data)
    {
        // Null gives an empty string, the same as an empty array.
        if (data == null) return string.Empty;
        var text = new StringBuilder(data.Length * 2);
        // x2 pads each byte to two digits, so 0x0A becomes "0a".
        foreach (byte b in data) text.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return text.ToString();
    }

    public static string xho(byte[] data) => ToHex(data);
}
