/// <summary>
/// Shared text and constants for the TLS 1.3 code. Several strings hold format placeholders that
/// are filled through StringFormatter.
/// </summary>
internal static class Tls13Messages
{
    public const string NullMarker = "<Null>";
    public const string Tls13Name = "TLS 1.3";
    internal const string DisposedInstanceMessage = "TLS 1.3: Cannot access a disposed instance ({0}).";
    public const string UnexpectedErrorMessage = "TLS 1.3 - Unexpected error.";
    public const string RecordCounterOverflowMessage = "TLS 1.3 Record counter overflow.";
    public const string ReceiveChannelClosedMessage = "Receive channel closed (read 0 bytes).";
    public const string InvalidObjectMessage = "TLS 1.3: Object is not valid ({0}).";
    /// <summary>
    /// The X format writes the value in hexadecimal, so 255 becomes "The value is not defined
    /// (0xFF)."
    /// </summary>
    public const string UndefinedValueMessage = "The value is not defined (0x{0:X}).";
    public const string UnexpectedAlertSizeMessage = "Unexpected alert size.";
    public const string InvalidExtensionDataMessage = "Invalid raw (byte[]) data for extension.";

    /// <summary>
    /// A single zero-length array that callers can share instead of allocating a new empty array
    /// each time.
    /// </summary>
    public static readonly byte[] EmptyBytes = new byte[0];
    public static readonly ulong RecordLimit = 24000000ul;
}
