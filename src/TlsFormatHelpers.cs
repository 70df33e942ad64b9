/*
 * Turns protocol, TLS version, certificate validation and HTTP header format values into display
 * text and back, and classifies protocols by checking them against fixed static arrays. Parsing
 * splits a comma-separated string, looks up each name case-insensitively in a name table and ORs
 * the matches together. Formatting walks the same table in order and joins the names of every
 * entry whose bits are set in the value. FormatProtocolVersion builds its text from
 * ProtocolToString and TlsVersionToString, and TlsVersionToString in turn uses the flag formatter.
 * The tables are static readonly and nothing else is stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex;
using Rebex.Net;
using Rebex.TlsProxy;
using Rebex.TlsProxy.Util;
using Serilog.Events;

internal static class TlsFormatHelpers
{
    /// <summary>
    /// These three arrays are used only for membership tests. SMTPE counts as a TLS protocol but is
    /// not in the multi-server-name set.
    /// </summary>
    private static readonly Protocol[] SupportedTlsProtocols = { Protocol.TLS, Protocol.SMTPE, Protocol.HTTPS };
    private static readonly Protocol[] SupportedHttpProtocols = { Protocol.HTTP, Protocol.HTTPS };
    private static readonly Protocol[] SupportedMultiServerNameProtocols = { Protocol.TLS, Protocol.HTTPS };
    /// <summary>
    /// GetSniLabel throws for any protocol that is not a key here, so the keys need to stay in step
    /// with SupportedMultiServerNameProtocols.
    /// </summary>
    private static readonly Dictionary<Protocol, string> MultiServerNameProtocolNames = new Dictionary<Protocol, string>
    {
        {Protocol.TLS, "SNI"},
        {Protocol.HTTPS, "SNI"}
    };
    private static readonly Dictionary<Protocol, bool> MultiServerNameProtocolDefaults = new Dictionary<Protocol, bool>
    {
        {Protocol.TLS, false},
        {Protocol.HTTPS, false}
    };

    /// <summary>
    /// The order of the entries sets the order of names in formatted output. Names are matched
    /// case-insensitively when parsing.
    /// </summary>
    private static readonly Tuple<string, CertValidationOptions>[] CertValidationOptionsNames =
    {
        Tuple.Create("AcceptAll", CertValidationOptions.AcceptAll),
        Tuple.Create("SkipRevocationCheck", CertValidationOptions.SkipRevocationCheck),
        Tuple.Create("IgnoreInvalidTime", CertValidationOptions.IgnoreInvalidTime),
        Tuple.Create("IgnoreCommonNameMismatch", CertValidationOptions.IgnoreCommonNameMismatch)
    };

    private static readonly Tuple<string, TlsVersion>[] TlsVersionNames =
    {
        Tuple.Create("SSL30", TlsVersion.SSL30),
        Tuple.Create("TLS10", TlsVersion.TLS10),
        Tuple.Create("TLS11", TlsVersion.TLS11),
        Tuple.Create("TLS12", TlsVersion.TLS12),
        Tuple.Create("TLS13", TlsVersion.TLS13),
    };

    public static string JoinSniProtocolNames(string separator)
    {
        // Aggregate starts from an empty string, so the first name is added without a separator.
        // With "|" as the separator the result is "TLS|HTTPS".
        return SupportedMultiServerNameProtocols.Aggregate("", (s, p) => s.Length == 0 ? ProtocolToString(p) : s + separator + ProtocolToString(p));
    }

    public static string GetSniLabel(Protocol protocol)
    {
        string name;
        if (MultiServerNameProtocolNames.TryGetValue(protocol, out name))
            return name;

        throw new InvalidOperationException("Not a multi-server-name protocol.");
    }

    public static bool GetMultiNameFlag(Protocol protocol)
    {
        bool value;
        if (MultiServerNameProtocolDefaults.TryGetValue(protocol, out value))
            return value;

        throw new InvalidOperationException("Not a multi-server-name protocol.");
    }

    public static bool IsTlsProtocol(this Protocol value)
    {
        return SupportedTlsProtocols.Any(e => e == value);
    }

    public static bool IsHttpProtocol(this Protocol value)
    {
        return SupportedHttpProtocols.Any(e => e == value);
    }

    public static bool IsSniProtocol(this Protocol value)
    {
        return SupportedMultiServerNameProtocols.Any(e => e == value);
    }

    public static bool IsCustomProtocol(this Protocol value)
    {
        // The value is compared as an int, so any value of 100 or more counts as custom, whether
        // or not it is named.
        return (int)value >= 100;
    }

    public static string FormatProtocolVersion(Protocol protocol, TlsVersion tlsVersion)
    {
        // Plain TLS shows only its version, for example "TLS12". Other TLS-based protocols get a
        // prefix, such as "HTTPS/TLS12", and non-TLS protocols show only their name, such as
        // "HTTP". ProtocolToString throws for values it does not list, including custom ones.
        if (protocol == Protocol.TLS)
            return TlsVersionToString(tlsVersion);

        return IsTlsProtocol(protocol)
            ? ProtocolToString(protocol) + '/' + TlsVersionToString(tlsVersion)
            : ProtocolToString(protocol);
    }

    public static string FormatProtocolFromCode(Protocol protocol, TlsProtocolVersion? tlsVersion)
    {
        // A null version becomes None, which TlsVersionToString prints as "?". HTTPS with a null
        // version therefore gives "HTTPS/?".
        return FormatProtocolVersion(protocol, ConvertToTlsVersion(tlsVersion ?? TlsProtocolVersion.None));
    }

    public static string ProtocolToString(Protocol value)
    {
        switch (value)
        {
            case Protocol.Plain:
                return "plain";
            case Protocol.TLS:
                return "TLS";
            case Protocol.SMTPE:
                return "SMTPE";
            case Protocol.HTTP:
                return "HTTP";
            case Protocol.HTTPS:
                return "HTTPS";
            case Protocol.Trunk:
                return "service-memory";
            default:
                throw new ArgumentOutOfRangeException(nameof(value));
        }
    }

    public static string HeaderFormatToString(HttpHeaderFormat value)
    {
        switch (value)
        {
            case HttpHeaderFormat.None:
                return "None";
            case HttpHeaderFormat.UrlEncoded:
                return "URL-encoded";
            case HttpHeaderFormat.Base16:
                return "Base16";
            case HttpHeaderFormat.Base64:
                return "Base64";
            default:
                throw new ArgumentOutOfRangeException(nameof(value));
        }
    }

    public static TlsVersion ConvertToTlsVersion(TlsProtocolVersion value)
    {
        switch (value)
        {
            case TlsProtocolVersion.None:
                return TlsVersion.None;
            case TlsProtocolVersion.Ssl30:
                return TlsVersion.SSL30;
            case TlsProtocolVersion.Tls10:
                return TlsVersion.TLS10;
            case TlsProtocolVersion.Tls11:
                return TlsVersion.TLS11;
            case TlsProtocolVersion.Tls12:
                return TlsVersion.TLS12;
            case TlsProtocolVersion.Tls13:
                return TlsVersion.TLS13;
            default:
                throw new ArgumentOutOfRangeException(nameof(value));
        }
    }

    public static LogEventLevel ParseLogLevel(string value)
    {
        // The short forms "info" and "warn" are mapped by hand. Any other text goes to Enum.Parse
        // with case ignored, which throws for unknown names. A null value throws at
        // ToLowerInvariant.
        switch (value.ToLowerInvariant())
        {
            case "info":
                return LogEventLevel.Information;
            case "warn":
                return LogEventLevel.Warning;
            default:
                return (LogEventLevel)Enum.Parse(typeof(LogEventLevel), value, true);
        }
    }

    public static HttpHeaderFormat ParseHeaderFormat(string value)
    {
        // The spellings are compared after lowercasing but are not trimmed, so " base64" falls
        // through to the FormatException.
        switch (value.ToLowerInvariant())
        {
            case "none":
                return HttpHeaderFormat.None;

            case "urlencode":
            case "url-encode":
            case "urlencoded":
            case "url-encoded":
                return HttpHeaderFormat.UrlEncoded;

            case "base16":
            case "base-16":
                return HttpHeaderFormat.Base16;

            case "base64":
            case "base-64":
                return HttpHeaderFormat.Base64;
        }

        throw new FormatException("Invalid value (" + value + ").");
    }

    public static string TlsVersionToString(TlsVersion value)
    {
        // A combined value such as TLS12|TLS13 gives "TLS12,TLS13". Bits that have no table entry
        // are dropped without any error, so the result can be an empty string.
        return value == TlsVersion.None ? "?" : FormatTlsVersionFlags(value);
    }

    public static bool IsVersionAllowed(TlsProtocolVersion value, TlsVersion version)
    {
        var minVersion = ConvertToTlsVersion(value);
        // The result is true when the two values share a bit, or when the converted minimum is
        // numerically greater than the version. The outcome therefore depends on how the bits of
        // the enum are laid out.
        return (version & minVersion) != 0 || minVersion > version;
    }

    public static CertValidationOptions ParseCertValidationOptions(string value)
    {
        // Matched options are ORed onto None, so "AcceptAll,IgnoreInvalidTime" yields both flags
        // together.
        return ParseNamedValues(value, CertValidationOptionsNames, CertValidationOptions.None, (left, right) => left | right);
    }

    public static string FormatCertValidationOptions(CertValidationOptions value)
    {
        return FormatNamedFlags(value, CertValidationOptionsNames, (left, right) => (left & right) != 0, ",");
    }

    public static string FormatSelectedCertOptions(CertValidationOptions value, string separator)
    {
        // This works the same as FormatCertValidationOptions but lets the caller choose the
        // separator instead of ",".
        return FormatNamedFlags(value, CertValidationOptionsNames, (left, right) => (left & right) != 0, separator);
    }

    public static TlsVersion ParseTlsVersion(string value)
    {
        return ParseNamedValues(value, TlsVersionNames, TlsVersion.None, (left, right) => left | right);
    }

    public static string FormatTlsVersionFlags(TlsVersion value)
    {
        return FormatNamedFlags(value, TlsVersionNames, (left, right) => (left & right) != 0, ",");
    }

    public static string FormatTlsVersionFlagsWithSeparator(TlsVersion value, string separator)
    {
        return FormatNamedFlags(value, TlsVersionNames, (left, right) => (left & right) != 0, separator);
    }

    public static T ParseFlags<T>(string value)
    {
        // Each name goes through Enum.Parse with case ignored, and the results are ORed as ints.
        // The casts through object unbox to int, so T must be an enum backed by int; any other T
        // throws InvalidCastException.
        return value
            .Split(',')
            .Aggregate((T)(object)0, (current, name) => (T)(object)((int)(object)current | (int)Enum.Parse(typeof(T), name, true)));
    }

    public static T ParseNamedValues<T>(string value, Tuple<string, T>[] lut, T defaultValue, Func<T, T, T> combinator)
    {
        return value
            .Split(',')
            .Aggregate(defaultValue, (current, name) =>
            {
                // Trimming lets "TLS12, TLS13" parse. An empty segment, for example from a
                // trailing comma, matches no entry and throws. SingleOrDefault also throws if two
                // entries share a name when case is ignored.
                name = name.Trim();
                var entry = lut.SingleOrDefault(e => string.Equals(name, e.Item1, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    throw new FormatException("Invalid value (" + name + ").");

                // For "tls12,TLS13" the result is None combined with TLS12, then combined with
                // TLS13.
                return combinator(current, entry.Item2);
            });
    }

    public static T ParseCombinedValues<T>(string value, Tuple<string, T>[] lut)
    {
        // The seed and combinator cast through object to int, so this works only for enums backed
        // by int.
        return ParseNamedValues(value, lut, (T)(object)0, (left, right) => (T)(object)((int)(object)left | (int)(object)right));
    }

    public static string FormatFlagNames<T>(T value, Tuple<string, T>[] lut)
    {
        return FormatNamedFlags(value, lut, (left, right) => ((int)(object)left & (int)(object)right) != 0, ",");
    }

    public static string FormatNamedFlags<T>(T value, Tuple<string, T>[] lut, Func<T, T, bool> contains, string separator)
    {
        // Only the separator is checked here. A null lut throws later, when lut.Length is read.
        if (separator == null)
            throw new ArgumentNullException(nameof(separator));

        var builder = new System.Text.StringBuilder();
        for (var i = 0; i < lut.Length; i++)
        {
            var entry = lut[i];
            // An entry whose value is zero never matches under the bitwise-AND tests used by the
            // callers in this class, so no zero-valued name is ever written out.
            if (contains(value, entry.Item2))
            {
                if (builder.Length > 0)
                    builder.Append(separator);

                builder.Append(entry.Item1);
            }
        }

        return builder.ToString();
    }
}
