using System.Text;

/// <summary>
/// The text encodings shared by the protocol code.
/// </summary>
internal static class TextEncodings
{
    public static readonly Encoding Ascii = Encoding.ASCII;

    public static readonly Encoding AsciiEncoding = Encoding.ASCII;

    /// <summary>
    /// UTF-8 without a byte order mark.
    /// </summary>
    public static readonly Encoding Utf8 = new UTF8Encoding(false);

    public static readonly Encoding Default = Utf8;

    /// <summary>
    /// ISO-8859-1, one character per byte, for text read off the wire (header lines, host names).
    /// </summary>
    public static readonly Encoding dqp = Encoding.Latin1;

    /// <summary>
    /// UTF-8, for names, comments and passwords.
    /// </summary>
    public static readonly Encoding dqs = Utf8;

    public static Encoding jah(int codePage) => Encoding.GetEncoding(codePage);
}
