/*
 * Holds the status code taken from an HTTP status line, read by the base SegmentReader as text
 * ending at a space. The four shared instances are built from fixed status lines. IsFailure
 * matches only ErrorOccurred and ParserError by reference, so a status parsed from equal bytes
 * elsewhere, ProcessingCompleted and ConnectionClosed never count as failures.
 */
using System;

/// <summary>
/// Status code parsed from an HTTP status line, with predefined internal statuses.
/// </summary>
internal class ResponseStatus : SegmentReader {
    public static readonly ResponseStatus ErrorOccurred = new ResponseStatus(TextEncodings.Ascii.GetBytes("HTTP/1.1 -1 Error occurred"));

    public static readonly ResponseStatus ParserError = new ResponseStatus(TextEncodings.Ascii.GetBytes("HTTP/1.1 -2 HTTP parser error"));

    public static readonly ResponseStatus ProcessingCompleted = new ResponseStatus(TextEncodings.Ascii.GetBytes("HTTP/1.1 -3 HTTP processing completed"));

    public static readonly ResponseStatus ConnectionClosed = new ResponseStatus(TextEncodings.Ascii.GetBytes("HTTP/1.1 -4 Connection closed"));

    private readonly string code;

    public string Code => code;

    public bool IsFailure => ReferenceEquals(this, ErrorOccurred) || ReferenceEquals(this, ParserError);

    public bool IsContinue => Code == "100";

    public bool IsSwitchingProtocols => Code == "101";

    public ResponseStatus(ArraySegment<byte> statusLine) : base(statusLine) {
        if (TryConsume((byte)' ')) {
            Advance(1);
        }
        code = ReadUntil((byte)' ');
    }
}
