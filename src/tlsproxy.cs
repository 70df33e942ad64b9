/*
 * Provides shared helpers for the proxy: ordinal string and hex checks, a parser that turns
 * semicolon-separated name=value text into an ordered list of pairs, a 32-bit FNV-1a string hash,
 * application constants, and small extensions for cancellation tokens, time spans and certificate
 * chain validation. ProxyEndpoint holds an address, its own options object and an optional
 * certificate, and its Policy property reads and writes that options object's Target.
 * NameValueParser is driven only through its static methods. ParseCore walks the text with a
 * single cursor, appends pairs to one list and records only the first error. Parse and TryParse
 * turn that error into an exception or a false result.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using FluentValidation;

using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.TlsProxy;

using Serilog.Events;

#region src/Internal

/// <summary>
/// Ordinal case-insensitive helpers, so the comparisons do not depend on the current culture.
/// </summary>
internal static class StringExtensions
{
    // true, if string value equals other string (OrdinalIgnoreCase)
    public static bool EqualsIgnoreCase(this string value, string other) => value.Equals(other, StringComparison.OrdinalIgnoreCase);

    // true, if string value starts with other string (OrdinalIgnoreCase)
    public static bool StartsWithIgnoreCase(this string value, string prefix) => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

    // true, if string is a SHA-1 in form of [0-9A-Fa-f] string of 40 characters
    public static bool IsSha1Hex(this string value)
    {
        // A SHA-1 digest is 20 bytes, which is 40 hex characters. The length check has to come
        // first because IsHexDigits alone returns true for an empty string.
        if (value.Length != 40)
            return false;

        return value.IsHexDigits();
    }

    // true, if every character of the string is one of [0-9A-Fa-f]
    public static bool IsHexDigits(this string value)
    {
        int start = 0;
        while (start < value.Length)
        {
            char c = value[start];
            // Only ASCII hex digits pass, and any other Unicode digit is rejected. An empty string
            // never enters the loop and yields true.
            if (!(((c >= '0') && (c <= '9')) ||
                  ((c >= 'a') && (c <= 'f')) ||
                  ((c >= 'A') && (c <= 'F'))))
            {
                return false;
            }

            start++;
        }

        return true;
    }

    // true, if the list contains the string using case insensitive comparison
    public static bool ContainsIgnoreCase(this IList<string> list, string value)
    {
        int i = 0;
        // Linear scan that stops at the first match. A null element throws, because
        // EqualsIgnoreCase is called on it, while a null value simply never matches.
        while (i < list.Count)
        {
            if (EqualsIgnoreCase(list[i], value))
                return true;

            i++;
        }

        return false;
    }
}

/// <summary>
/// Only the name is required. The parser stores a null Value for a name with no '=' after it.
/// </summary>
public struct NameValuePair
{
    private readonly string name;
    private readonly string? value;

    public string Name
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => name;
    }

    public string? Value
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => value;
    }

    public NameValuePair(string name, string? value)
    {
        if (name is null)
            throw new ArgumentNullException(nameof(name));

        this.name = name;
        this.value = value;
    }

    /// <summary>
    /// A null value prints as nothing, e.g. ("flag", null) gives "flag=" while ("a", "1") gives
    /// "a=1".
    /// </summary>
    public override string ToString() =>
        string.Format(CultureInfo.InvariantCulture, "{0}={1}", name, value);
}

/// <summary>
/// Keeps pairs in the order the parser appends them, duplicate names included.
/// </summary>
internal class NameValueList : List<NameValuePair>
{
    public NameValueList() : base() { }
}

public class ProxyEndpoint
{
    private readonly CertificateUri address;
    private readonly SubscriptionOptions options;
    private CertificateChain? certificate;

    public Action<CertificateValidationArgs>? ConnectionHandler;

    public CertificateUri Address
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => address;
    }

    internal SubscriptionOptions Options
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => options;
    }

    public CertificateChain? Certificate
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => certificate;

        // Only code in this assembly can assign the certificate; outside callers can only read it.
        internal set => certificate = value;
    }

    /// <summary>
    /// Policy has no storage of its own: getting and setting go straight to Target on the options
    /// object held by this endpoint.
    /// </summary>
    public ExpressionTransform Policy
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Options.Target;

        set => Options.Target = value;
    }

    internal ProxyEndpoint(CertificateUri uri, SubscriptionOptions? options)
    {
        CertificateUri u = uri;
        if (uri is null)
        {
            throw new ArgumentNullException(nameof(uri));
        }

        this.address = u;

        // Options is never null after construction: a null argument, or a null result from Clone,
        // falls back to a new default SubscriptionOptions.
        SubscriptionOptions? o = (options is not null) ? options.Clone() : null;
        if (o is null)
        {
            o = new SubscriptionOptions();
        }

        this.options = o;
    }

    public override string ToString()
    {
        return Address.ToString();
    }
}

/// <summary>
/// Outcome of a connection attempt, in one of two shapes. It is either a status with an optional
/// exception, or a credential, which always comes with StatusCode.Success and no error.
/// </summary>
internal struct ConnectResult
{
    public StatusCode Status;

    public Exception? Error;

    public CertificateChain? Credential;

    public ConnectResult(StatusCode status, Exception? error = null)
        : this(status, error, null)
    {
    }

    public ConnectResult(CertificateChain credential)
        : this(StatusCode.Success, null, credential)
    {
    }

    private ConnectResult(StatusCode status, Exception? error, CertificateChain? credential)
    {
        this.Status = status;
        this.Error = error;
        this.Credential = credential;
    }
}

/// <summary>
/// Bundles the endpoint with the client and server chains, either of which may be null.
/// </summary>
public struct CertificateValidationArgs
{
    public ProxyEndpoint Handle;

    public CertificateChain? ClientCertificate;

    public CertificateChain? ServerCertificate;

    public CertificateValidationArgs(ProxyEndpoint handle, CertificateChain? clientCertificate, CertificateChain? serverCertificate)
    {
        this.Handle = handle;
        this.ClientCertificate = clientCertificate;
        this.ServerCertificate = serverCertificate;
    }
}

internal class NameValueParser
{
    private readonly string text;
    private readonly bool allowUnterminatedQuotes;
    /// <summary>
    /// Result list created by ParseCore and filled here by AddPair, so ParseCore returns the same
    /// instance it passed in.
    /// </summary>
    private readonly NameValueList pairs;

    // private parse-time data
    private StringBuilder? str;

    /// <summary>
    /// Cursor into text; every read advances it, and IsAtEnd compares it with the length.
    /// </summary>
    private int current;
    private int where;
    /// <summary>
    /// First error and its position, which SetError fills once and ParseCore hands back through its
    /// out parameters.
    /// </summary>
    private ParseError pointAt;

    /// <summary>
    /// Created only by ParseCore, one instance per non-empty input.
    /// </summary>
    private NameValueParser(string text, bool allowUnterminatedQuotes, NameValueList pairs)
    {
        this.text = text;
        this.pairs = pairs;
        this.allowUnterminatedQuotes = allowUnterminatedQuotes;
    }

    /// <summary>
    /// Parses semicolon-delimited, optionally quoted name-value pairs.
    /// </summary>
    public static NameValueList Parse(string value, bool allowLeadingValue = false)
    {
        // Unterminated quotes are never accepted here. An unclosed quote therefore always ends in
        // a FormatException whose position is the index of the opening quote.
        NameValueList nvc = ParseCore(value, out ParseError error, out int position, allowLeadingValue, false);
        switch (error)
        {
            case ParseError.None:
                return nvc;

            case ParseError.UnfinishedQuote:
                throw new FormatException("Invalid format of Name-Value collection (Unfinished quoted string at position " + position + ").");

            case ParseError.UnexpectedCharacter:
                throw new FormatException("Invalid format of Name-Value collection (Unexpected character at position " + position + ").");

            case ParseError.EmptyName:
                throw new FormatException("Invalid format of Name-Value collection (Empty name at position " + position + ").");

            default:
                throw new FormatException("Invalid format of Name-Value collection (at position " + position + ").");
        }
    }

    public static bool TryParse(string value, out NameValueList nameValueCollection, bool allowLeadingValue = false, bool allowUnterminatedQuotes = false)
    {
        // Returns false on any recorded error, even with allowUnterminatedQuotes true. In that
        // case the unclosed quote is still reported, but its text up to the end is kept. The list
        // holds whatever was parsed either way.
        nameValueCollection = ParseCore(value, out ParseError error, out _, allowLeadingValue, allowUnterminatedQuotes);
        return error == ParseError.None;
    }

    /// <summary>
    /// Parses semicolon-delimited, optionally quoted name-value pairs and reports the first error found.
    /// </summary>
    public static NameValueList ParseCore(string value, out ParseError state, out int stateAt, bool allowLeadingValue = false, bool allowUnterminatedQuotes = false)
    {
        NameValueList nvc = new NameValueList();

        // Empty input is a valid, empty collection. Whitespace-only input yields no pairs too,
        // because ReadToken returns null for it.
        if (value.Length == 0)
        {
            state = ParseError.None;
            stateAt = 0;
            return nvc;
        }

        NameValueParser parser = new NameValueParser(value, allowUnterminatedQuotes, nvc);

        string? name;
        string? val;

        // With a leading value the first token is read up to ';' only and stored under an empty
        // name. For example, "text/plain; a=1" gives ("", "text/plain") then ("a", "1").
        if (allowLeadingValue)
        {
            name = string.Empty;
            val = parser.ReadToken(ValueDelimiters);
        }
        else
        {
            name = parser.ReadToken(NameDelimiters);
            val = null;
        }

        // Index of the most recent '=', used as the error position when a value turns up with an
        // empty name.
        int equalsAt = 0;
        // Example: for a=1; b = "x;y" the name a stops at '=' and the value 1 stops at ';'. Then b
        // is trimmed and the quoted value keeps its semicolon, giving (a,1) and (b,x;y).
        while (!parser.IsAtEnd)
        {
            switch (parser.Current)
            {
                case ';':
                    {
                        // end of the pair
                        parser.ReadChar();
                        parser.AddPair(name!, val, allowLeadingValue, equalsAt);
                        // After a trailing ';' ReadToken is at the end, so name becomes null and
                        // no extra pair is added after the loop.
                        name = parser.ReadToken(NameDelimiters);
                        val = null;
                        continue;
                    }
                case '=':
                    {
                        // name=value
                        if (val is null)
                        {
                            equalsAt = parser.current;
                            parser.ReadChar();
                            val = parser.ReadToken(ValueDelimiters);
                            continue;
                        }

                        // a=b=c not allowed
                        break;
                    }
            }

            // Any other character after a token, such as x in "a"x=1, records the error at the
            // cursor and skips to the next ';'. The pair is still added with what was read before
            // that character.
            parser.SetError(ParseError.UnexpectedCharacter, -1);
            parser.ReadToken(ValueDelimiters);
        }

        // Adds the final pair unless the text ended right after a ';'.
        if (name is not null)
            parser.AddPair(name, val, allowLeadingValue, equalsAt);

        state = parser.pointAt;
        stateAt = parser.where;
        return nvc;
    }

    public bool IsAtEnd
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => current >= text.Length;
    }

    /// <summary>
    /// Throws past the end; ParseCore only reads it after checking IsAtEnd.
    /// </summary>
    public char Current
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get
        {
            if (current >= text.Length)
                throw new InvalidOperationException("EOT encountered.");

            return text[current];
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private char ReadChar()
    {
        if (current >= text.Length)
            throw new InvalidOperationException("EOT encountered.");

        return text[current++];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SkipWhitespace()
    {
        while (current < text.Length)
        {
            // we found non-whitespace char
            if (!IsWhiteSpace(text[current]))
                break;

            current++;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private bool IsWhiteSpace(char c)
    {
        char x = c;
        // Every ASCII control character (0–31 and 127) counts as whitespace besides the Unicode
        // spaces, so tabs and line breaks between tokens are skipped.
        if (x == ' ' || x == 127 || x <= 31)
        {
            // ASCII ctrl. chars and space.
            return true;
        }

        return Char.IsWhiteSpace(c);
    }

    /// <summary>
    /// Returns null at the end of the text or for a rejected unclosed quote, which ParseCore treats
    /// as no name or no value. Unquoted tokens are trimmed at the end, while quoted ones keep their
    /// inner spaces.
    /// </summary>
    private string? ReadToken(char[] chars)
    {
        // Skip leading linear whitespace.
        SkipWhitespace();

        if (IsAtEnd)
            return null;

        if (Current == '\"')
        {
            string? val = ReadQuoted();

            // Skip trailing linear whitespace.
            SkipWhitespace();

            return val;
        }

        // ReadUntil cannot return null here, since IsAtEnd was checked above. TrimEnd removes only
        // Char.IsWhiteSpace characters, not the other control characters that SkipWhitespace
        // skips.
        return ReadUntil(chars)!.TrimEnd();
    }

    // Value is a quoted-string.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private string? ReadQuoted()
    {
        if (Current != '"')
            throw new InvalidOperationException("Not a quoted string.");

        // One builder is kept in a field and cleared for each quoted token; its text is copied out
        // with ToString before the next reuse.
        StringBuilder? sb = this.str;
        this.str = (sb is not null) ? sb.Clear() : new StringBuilder();

        // stateAt remembers the opening quote so an unclosed string is reported at its start; the
        // cursor then moves past the quote.
        int stateAt = this.current++;
        while (current < text.Length)
        {
            char ch = this.text[this.current];
            // Example: inside quotes \\ becomes \ and \" becomes ", while \n stays as the two
            // characters backslash and n.
            if (ch == '\\')
            {
                this.current++;

                if (this.current < text.Length)
                {
                    // only \\ and \" are escapes, other sequences are kept as they are
                    char escaped = this.text[this.current];
                    if (escaped != '\\' && escaped != '\"')
                        str.Append('\\');

                    str.Append(escaped);
                }

                // A backslash as the last character moves the cursor past the end; the loop then
                // stops and the string counts as unfinished.
                current++;
            }
            else
            {
                if (ch == '\"')
                {
                    current++;
                    // The closing quote is consumed, and ReadToken then skips any whitespace after
                    // it.
                    return str.ToString();
                }

                this.str.Append(ch);
                current++;
            }
        }

        // no closing quote found
        SetError(ParseError.UnfinishedQuote, stateAt);

        // if unterminated quotes are not allowed, return null
        if (!allowUnterminatedQuotes)
            return null;

        return this.str.ToString();
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private string? ReadUntil(char[] delimiters)
    {
        if (IsAtEnd)
            return null;

        int start = this.current;
        while (current < text.Length)
        {
            // The delimiter itself is not consumed, so ParseCore sees it as Current and decides
            // between ';' and '='.
            int index = Array.IndexOf(delimiters, this.text[this.current]);
            if (index >= 0)
                return this.text.Substring(start, this.current - start);

            this.current++;
        }

        // remainder
        return this.text.Substring(start);
    }

    /// <summary>
    /// state is the index of the last '=' and is used only as the EmptyName error position.
    /// </summary>
    private void AddPair(string name, string? value, bool allowLeadingValue, int state)
    {
        // an empty name is allowed only for a leading value
        if (name == string.Empty && !(allowLeadingValue && pairs.Count == 0))
        {
            // ignore empty sequences, e.g. ";;"
            if (value is null)
                return;

            // The pair is still added after this error, e.g. =5 yields ("", "5") with EmptyName at
            // 0. Only empty entries without a value, as in ;;, are dropped.
            SetError(ParseError.EmptyName, state);
        }

        pairs.Add(new NameValuePair(name, value));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void SetError(ParseError startState, int pointedAt = -1)
    {
        // only the first error is kept
        if (this.pointAt != ParseError.None)
            return;

        this.pointAt = startState;
        // A negative position means the current cursor.
        this.where = (pointedAt < 0) ? this.current : pointedAt;
    }

    // delimiters of a value
    private static readonly char[] ValueDelimiters = new char[] { ';' };

    // delimiters of a name
    private static readonly char[] NameDelimiters = new char[] { '=', ';' };

    /// <summary>Describes the state in which the parser might be.</summary>
    public enum ParseError
    {
        /// <summary>
        /// Successfully parsed the collection.
        /// </summary>
        None,

        /// <summary>
        /// There is a missing closing quote.
        /// </summary>
        UnfinishedQuote,

        /// <summary>
        /// There is an unexpected character, e.g. a second "=".
        /// </summary>
        UnexpectedCharacter,

        /// <summary>
        /// There is a value with an empty name.
        /// </summary>
        EmptyName
    }
}

/// <summary>
/// Hashes each UTF-16 char as a whole 16-bit value rather than byte by byte. For ASCII text the
/// result matches byte-wise FNV-1a, but other characters hash differently.
/// </summary>
internal sealed class Fnv1aHasher
{
    /// <summary>
    /// Calculates 32bit FNV-1a hash.
    /// </summary>
    internal static uint ComputeHash(string value)
    {
        // Null maps to 0, while an empty string returns the offset basis 2166136261 unchanged.
        if (value is null)
            return 0;

        uint hash = 2166136261u;
        for (int i = 0; i < value.Length; i++)
        {
            // XOR first, then multiply by the FNV prime. The uint product keeps only the low 32
            // bits unless the build uses checked arithmetic.
            hash = (value[i] ^ hash) * 16777619u;
        }

        return hash;
    }
}

/// <summary>
/// Product names, defaults and other constants shared by the application.
/// </summary>
internal static class AppConstants
{
    public const string ServiceName = "tlsproxy";

    public const string ProductName = "TlsProxy";
    public const string DisplayName = "Rebex TLS Proxy";
    public const string ServiceKey = "RebexTlsProxy";
    public const string Description = "Rebex TLS Proxy";
    public const string Summary = "Rebex TLS Proxy";
    public const string RunAsServiceOption = "run-as-service";
    public const string EulaFileName = "eula.txt";

    public const LogEventLevel LogLevel = LogEventLevel.Information;

    public const Protocol DefaultProtocol = Protocol.Plain;

    /// <summary>
    /// Flags value with both TLS 1.2 and TLS 1.3 set, so checks against it should test bits rather
    /// than equality.
    /// </summary>
    public const TlsVersion SupportedVersions = TlsVersion.TLS12 | TlsVersion.TLS13;

    public const string AnyHost = "*";
    public const string DocsFolder = "docs";
    public const string Tag = "renaming";

    /// <summary>
    /// Relative path made of TlsProxy and a '_' folder, joined with the platform's separator.
    /// </summary>
    public static string LogDirectory => Path.Combine(ProductName, "_");

    /// <summary>
    /// Builds a new LicenseContext on each access from BuildDate and the assembly file version.
    /// </summary>
    public static LicenseContext BuildInfo => new(BuildDate, AssemblyVersion);

    /// <summary>
    /// Throws if the assembly carries no AssemblyFileVersionAttribute, since the ! only silences
    /// the compiler. It also throws if the attribute's text is not a valid version.
    /// </summary>
    public static Version AssemblyVersion => Version.Parse(typeof(AppConstants).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()!.Version);

    public static DateTime BuildDate = new DateTime(2024, 6, 5, 0, 0, 0);

    // throws a validation exception with the given message
    public static void Fail(string message)
    {
        throw CreateValidationException(message);
    }

    /// <summary>
    /// Returning the exception lets a caller throw it directly; Fail is the form that always
    /// throws.
    /// </summary>
    public static System.Exception CreateValidationException(string message)
    {
        return new ValidationException(message);
    }
}
#endregion

#region fork/src/Internal

internal static class TaskAndStringExtensions
{
    /// <summary>
    /// Converts a given CancellationToken to a Task that completes when it gets cancelled.
    /// </summary>
    public static Task ToTask(this CancellationToken token)
    {
        // The task completes successfully, not as cancelled, once the token fires. An already
        // cancelled token runs the callback at once, and a token that can never be cancelled gives
        // a task that never completes.
        TaskCompletionSource<object?> completion = new TaskCompletionSource<object?>();
        token.Register(() => completion.SetResult(null));
        return completion.Task;
    }

    /// <summary>
    /// True, if text ends with specified character.
    /// </summary>
    public static bool EndsWithChar(this StringBuilder builder, char value) => builder.Length > 0 && builder[builder.Length - 1] == value;

    /// <summary>
    /// Appends the character unless the text already ends with it.
    /// </summary>
    public static string EnsureEndsWith(this string? text, char value)
    {
        // Example with '/': "" gives "/", "a" gives "a/", and "a/" is returned as the same
        // instance.
        if (text is null)
            throw new ArgumentNullException(nameof(text));

        if (text.Length == 0)
            return value.ToString();

        if (text[text.Length - 1] != value)
            return text + value.ToString();

        return text;
    }

    /// <summary>
    /// True, if first string starts with the second one (case insensitive).
    /// </summary>
    public static bool StartsWithOrdinalIgnoreCase(this string text, string prefix)
    {
        return text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True, if string equals to another (ordinal comparison).
    /// </summary>
    public static bool EqualsOrdinal(this string text, string? other)
    {
        return text.Equals(other, StringComparison.Ordinal);
    }

    /// <summary>
    /// True, if string equals to another (case insensitive).
    /// </summary>
    public static bool EqualsIgnoreCase(this string text, string? other)
    {
        return text.Equals(other, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rounds the given TimeSpan to whole seconds; a value rounded down to zero becomes one second.
    /// </summary>
    public static TimeSpan CeilingToSecond(this TimeSpan value)
    {
        // Uses only the milliseconds component: 2.6 s becomes 3 s, 2.4 s becomes 2 s, and 0.3 s
        // rounds to zero and is raised to 1 s. Ticks below a millisecond are kept. Negative values
        // move toward zero, e.g. -1.3 s becomes -1 s.
        int milli = value.Milliseconds;
        bool roundUp = milli >= 500;

        if (roundUp)
            return value.Add(TimeSpan.FromMilliseconds(1000 - milli));

        TimeSpan result = value.Subtract(TimeSpan.FromMilliseconds(milli));
        return (result == TimeSpan.Zero) ? TimeSpan.FromSeconds(1) : result;
    }

    /// <summary>
    /// Validates the chain, reporting an unknown error instead of throwing.
    /// </summary>
    public static CertificateValidationResult ValidateOrUnknown(this CertificateChain chain, ExtensionFlags options = ExtensionFlags.None)
    {
        // Any exception from Validate is caught and turned into a result flagged UnknownRev and
        // UnknownError. Callers therefore only ever inspect the returned status.
        try
        {
            return chain.Validate(options);
        }
        catch
        {
            return new CertificateValidationResult(ValidationStatus.UnknownRev | ValidationStatus.UnknownError);
        }
    }

    /// <summary>
    /// Validates the chain for the given server name, reporting an unknown error instead of throwing.
    /// </summary>
    public static CertificateValidationResult ValidateOrUnknown(this CertificateChain chain, string serverName, ExtensionFlags options = ExtensionFlags.None)
    {
        try
        {
            // Same mapping, with the server name passed on for the name check.
            return chain.Validate(serverName, options);
        }
        catch
        {
            return new CertificateValidationResult(ValidationStatus.UnknownRev | ValidationStatus.UnknownError);
        }
    }
}
#endregion

#region src/Internal/commonUnitTestsLib/Core

internal static class TimeSpanExtensions
{
    /// <summary>
    /// Forwards a long millisecond count to TimeSpan.FromMilliseconds.
    /// </summary>
    public static TimeSpan FromMilliseconds(long milliseconds) => TimeSpan.FromMilliseconds(milliseconds);
}
#endregion
