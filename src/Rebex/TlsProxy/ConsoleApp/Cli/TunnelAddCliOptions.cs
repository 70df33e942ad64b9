/*
 * Turns the raw text of the "tunnel add" options into typed settings. The command-line parser
 * fills the string properties, and the RegexPattern attributes limit their form. InitializeValues
 * then reads those strings and sets the typed twin of each one; a twin stays null, or for
 * IdleTimeout keeps 120, when its string is null or empty. The In and Out Endpoint objects are
 * built first, because the default tunnel name is made from them. The endpoint text is split at
 * its last colon into host and port by the static helpers at the end of the class.
 */
#pragma warning disable 1591

namespace Rebex.TlsProxy.ConsoleApp.Cli;

using System;

using FluentValidation;

using Rebex.CmdParse;
using Rebex.Net;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.Util;

/// <summary>
/// Represents options for "TlsProxy.exe tunnel add" command.
/// </summary>
[Verb("add", Index = 1)]
public class TunnelAddCliOptions
    : TunnelCliOptionsBase
{
    /// <summary>
    /// The "in" pattern allows an empty host, as in ":8080", while the "out" pattern needs at least
    /// one character before the colon; both need a digit-only port after the last colon.
    /// </summary>
    private const string AllowedInEndpoint = @".*:[0-9]+";
    private const string AllowedOutEndpoint = @".+:[0-9]+";
    private const string AllowedInProtocols = "Plain|TLS|HTTP|HTTPS";
    private const string AllowedOutProtocols = "Plain|TLS|HTTP|HTTPS|SMTPE";
    /// <summary>
    /// Inside RegexPattern these alternatives become a list separated by commas, with optional
    /// spaces around each comma, for example "TLS12, TLS13".
    /// </summary>
    private const string AllowedTlsVersions = "SSL30|TLS10|TLS11|TLS12|TLS13";
    private const string AllowedDHKeySizes = "1024|2048|3072|4096|6144|8192";
    private const string AllowedValidationOptions = "AcceptAll|SkipRevocationCheck|IgnoreInvalidTime|IgnoreCommonNameMismatch";
    private const string AllowedHttpHeaderFormat = "None|URL-encoded|Base16|Base64";
    /// <summary>
    /// This is the wider set of spellings that the regex accepts; the shorter
    /// AllowedHttpHeaderFormat is used only as the error message resource name. Mapping the
    /// variants to one value is left to TlsFormatHelpers.ParseHeaderFormat.
    /// </summary>
    private const string AllowedHttpHeaderFormatAll = "None|URL-encoded|URLencoded|URL-encode|URLencode|Base-16|Base16|Base-64|Base64";

    /// <inheritdoc/>
    public override string TunnelCliOptionName => "add";

    /// <summary>
    /// Gets or sets a value specifying the name of the tunnel.
    /// </summary>
    [Option('n', "name", Required = false)]
    public string? Name { get; set; }

    /// <summary>
    /// Null until InitializeValues runs; nothing in this class sets it earlier.
    /// </summary>
    public Endpoint In { get; set; } = null!;

    /// <summary>
    /// Source endpoint.
    /// Format is ":port" or "localhost:port" or "IPaddress:port".
    /// </summary>
    [RegexPattern("^(" + AllowedInEndpoint + ")$", Label = "format is :port or localhost:port or IPaddress:port")]
    [Option('i', "in", Required = true)]
    public string? InEndpoint { get; set; }

    /// <summary>
    /// In connection protocol.
    /// </summary>
    [RegexPattern("^(" + AllowedInProtocols + ")$", ErrorMessageResourceName = AllowedInProtocols)]
    [Option("in-protocol", Required = false)]
    public string? InProtocol { get; set; } = Protocol.Plain.ToString();

    /// <summary>
    /// In TLS versions.
    /// </summary>
    [RegexPattern("^((" + AllowedTlsVersions + ")( *, *(" + AllowedTlsVersions + "))*)$", ErrorMessageResourceName = AllowedTlsVersions)]
    [Option("in-tls-versions", Required = false)]
    public string? InTlsVersions { get; set; } = $"{Rebex.Net.TlsVersion.TLS12},{Rebex.Net.TlsVersion.TLS13}";

    /// <summary>
    /// Set with In by InitializeValues from OutEndpoint, OutProtocol and OutTlsVersions.
    /// </summary>
    public Endpoint Out { get; set; } = null!;

    /// <summary>
    /// Destination endpoint.
    /// Format is "hostname:port" or "IPaddress:port".
    /// </summary>
    [RegexPattern("^(" + AllowedOutEndpoint + ")$", Label = "format is hostname:port or IPaddress:port")]
    [Option('o', "out", Required = true)]
    public string? OutEndpoint { get; set; }

    /// <summary>
    /// Out connection protocol.
    /// </summary>
    [RegexPattern("^(" + AllowedOutProtocols + ")$", ErrorMessageResourceName = AllowedOutProtocols)]
    [Option("out-protocol", Required = false)]
    public string? OutProtocol { get; set; } = Protocol.Plain.ToString();

    /// <summary>
    /// Out TLS versions.
    /// </summary>
    [RegexPattern("^((" + AllowedTlsVersions + ")( *, *(" + AllowedTlsVersions + "))*)$", ErrorMessageResourceName = AllowedTlsVersions)]
    [Option("out-tls-versions", Required = false)]
    public string? OutTlsVersions { get; set; } = $"{Rebex.Net.TlsVersion.TLS12},{Rebex.Net.TlsVersion.TLS13}";

    /// <summary>
    /// A path to the server certificate.
    /// </summary>
    [Option('c', "certificate", Required = false)]
    public string? Certificate { get; set; }

    /// <summary>
    /// Idle timeout.
    /// </summary>
    [RegexPattern(@"^([0-9]+)$", Label = "only numbers are allowed")]
    [Option('t', "idle-timeout", Required = false)]
    public string? IdleTimeoutValue { get; set; }
    /// <summary>
    /// Keeps 120 when no idle-timeout value is given; otherwise InitializeValues replaces it.
    /// </summary>
    public int IdleTimeout { get; set; } = 120;

    /// <summary>
    /// Server DH key size.
    /// </summary>
    [RegexPattern("^(" + AllowedDHKeySizes + ")$", ErrorMessageResourceName = AllowedDHKeySizes)]
    [Option("dh-key-size", Required = false)]
    public string? DHKeySizeValue { get; set; }
    /// <summary>
    /// Null means the dh-key-size option was not given; the regex allows only the sizes in
    /// AllowedDHKeySizes.
    /// </summary>
    public int? DHKeySize { get; set; }

    /// <summary>
    /// Server names.
    /// </summary>
    [Option("server-names", Required = false)]
    public string? ServerNames { get; set; }

    /// <summary>
    /// Server name.
    /// </summary>
    [Option("sni-override", Required = false)]
    public string? SniOverride { get; set; }

    /// <summary>
    /// Host.
    /// </summary>
    [Option("http-host-override", Required = false)]
    public string? HttpHostOverride { get; set; }

    /// <summary>
    /// X-Real-IP.
    /// </summary>
    [RegexPattern(@"^(true|false)$", ErrorMessageResourceName = "true|false")]
    [Option("http-x-real-ip", Required = false)]
    public string? Http_X_Real_Ip_Value { get; set; }
    /// <summary>
    /// Like the other typed twins, this stays null unless the matching string option was given, so
    /// "not given" can be told apart from false.
    /// </summary>
    public bool? Http_X_Real_Ip { get; set; }

    /// <summary>
    /// X-Forwarded-For.
    /// </summary>
    [RegexPattern(@"^(true|false)$", ErrorMessageResourceName = "true|false")]
    [Option("http-x-forwarded-for", Required = false)]
    public string? Http_X_Forwarded_For_Value { get; set; }
    public bool? Http_X_Forwarded_For { get; set; }

    /// <summary>
    /// X-SSL-Cert.
    /// </summary>
    [RegexPattern("^(" + AllowedHttpHeaderFormatAll + ")$", ErrorMessageResourceName = AllowedHttpHeaderFormat)]
    [Option("http-x-ssl-cert", Required = false)]
    public string? Http_X_Ssl_Cert_Value { get; set; }
    /// <summary>
    /// Null unless http-x-ssl-cert was given.
    /// </summary>
    public HttpHeaderFormat? Http_X_Ssl_Cert { get; set; }

    /// <summary>
    /// Request client certificate.
    /// </summary>
    [RegexPattern(@"^(true|false)$", ErrorMessageResourceName = "true|false")]
    [Option("request-client-certificate", Required = false)]
    public string? RequestClientCertificateValue { get; set; }
    public bool? RequestClientCertificate { get; set; }

    /// <summary>
    /// Client certificates file path.
    /// </summary>
    [Option("client-certificates-file", Required = false)]
    public string? ClientCertificatesFile { get; set; }

    /// <summary>
    /// Out client certificate.
    /// </summary>
    [Option("out-client-certificate", Required = false)]
    public string? OutClientCertificate { get; set; }

    /// <summary>
    /// Certificate path.
    /// </summary>
    [Option("certificate-path", Required = false)]
    public string? CertificatePath { get; set; }

    /// <summary>
    /// Certificate key path.
    /// </summary>
    [Option("certificate-key-path", Required = false)]
    public string? CertificateKeyPath { get; set; }

    /// <summary>
    /// Certificate password.
    /// </summary>
    [Option("certificate-password", Required = false)]
    public string? CertificatePassword { get; set; }

    /// <summary>
    /// Preserve SNI.
    /// </summary>
    [RegexPattern(@"^(true|false)$", ErrorMessageResourceName = "true|false")]
    [Option("sni-preserve", Required = false)]
    public string? SniPreserveValue { get; set; }
    public bool? SniPreserve { get; set; }

    /// <summary>
    /// Connect timeout.
    /// </summary>
    [RegexPattern(@"^([0-9]+)$", Label = "only numbers are allowed")]
    [Option("connect-timeout", Required = false)]
    public string? ConnectTimeoutValue { get; set; }
    public int? ConnectTimeout { get; set; }

    /// <summary>
    /// Negotiate Timeout.
    /// </summary>
    [RegexPattern(@"^([0-9]+)$", Label = "only numbers are allowed")]
    [Option("negotiate-timeout", Required = false)]
    public string? NegotiateTimeoutValue { get; set; }
    public int? NegotiateTimeout { get; set; }

    /// <summary>
    /// Wait for Negotiate.
    /// </summary>
    [RegexPattern(@"^(true|false)$", ErrorMessageResourceName = "true|false")]
    [Option("wait-for-negotiate", Required = false)]
    public string? WaitForNegotiateValue { get; set; }
    public bool? WaitForNegotiate { get; set; }

    /// <summary>
    /// Validation options.
    /// </summary>
    [RegexPattern("^((" + AllowedValidationOptions + ")( *, *(" + AllowedValidationOptions + "))*)$", ErrorMessageResourceName = AllowedValidationOptions)]
    [Option("validation-options", Required = false)]
    public string? ValidationOptionsValue { get; set; }
    /// <summary>
    /// Built from a list of option names separated by commas, which
    /// TlsFormatHelpers.ParseCertValidationOptions combines.
    /// </summary>
    public CertValidationOptions? ValidationOptions { get; set; }

    /// <summary>
    /// Log ClientHello in debug.
    /// </summary>
    [RegexPattern(@"^(true|false)$", ErrorMessageResourceName = "true|false")]
    [Option("log-client-hello-in-debug", Required = false)]
    public string? LogClientHelloInDebugValue { get; set; }
    public bool? LogClientHelloInDebug { get; set; }

    /// <summary>
    /// Ignore HTTP parser errors.
    /// </summary>
    [RegexPattern(@"^(true|false)$", ErrorMessageResourceName = "true|false")]
    [Option("ignore-http-parser-errors", Required = false)]
    public string? IgnoreHttpParserErrorsValue { get; set; }
    public bool? IgnoreHttpParserErrors { get; set; }

    /// <inheritdoc/>
    protected override void InitializeValues()
    {
        // Must come before the name default below, which reads In.Port, Out.Address and Out.Port.
        // The null-forgiving operators rely on in and out being required and on the protocol and
        // TLS version properties having defaults.
        this.In = createEndpoint(this.InEndpoint!, this.InProtocol!, this.InTlsVersions!);
        this.Out = createEndpoint(this.OutEndpoint!, this.OutProtocol!, this.OutTlsVersions!);

        if (!String.IsNullOrEmpty(this.IdleTimeoutValue))
        {
            // The regex allows only digits, but a digit string larger than Int32.MaxValue still
            // makes Int32.Parse throw OverflowException.
            this.IdleTimeout = Int32.Parse(this.IdleTimeoutValue);
        }

        if (!String.IsNullOrEmpty(this.DHKeySizeValue))
        {
            this.DHKeySize = Int32.Parse(this.DHKeySizeValue);
        }

        if (!String.IsNullOrEmpty(this.Http_X_Real_Ip_Value))
        {
            // The regex lets only "true" or "false" through, so Boolean.Parse gets a value it
            // accepts.
            this.Http_X_Real_Ip = Boolean.Parse(this.Http_X_Real_Ip_Value);
        }

        if (!String.IsNullOrEmpty(this.Http_X_Forwarded_For_Value))
        {
            this.Http_X_Forwarded_For = Boolean.Parse(this.Http_X_Forwarded_For_Value);
        }

        if (!String.IsNullOrEmpty(this.Http_X_Ssl_Cert_Value))
        {
            // Turns any of the spellings in AllowedHttpHeaderFormatAll into a HttpHeaderFormat
            // value.
            this.Http_X_Ssl_Cert = TlsFormatHelpers.ParseHeaderFormat(this.Http_X_Ssl_Cert_Value);
        }

        if (!String.IsNullOrEmpty(this.RequestClientCertificateValue))
        {
            this.RequestClientCertificate = Boolean.Parse(this.RequestClientCertificateValue);
        }

        // A name that is empty or only whitespace is replaced. For example, in ":8080" and out
        // "example.com:443" give "8080-example.com:443". Out.Address is never null here, because
        // the out pattern needs a host before the colon.
        if (String.IsNullOrWhiteSpace(this.Name))
        {
            this.Name = $"{this.In.Port}-{this.Out.Address}:{this.Out.Port}";
        }

        if (!String.IsNullOrEmpty(this.SniPreserveValue))
        {
            this.SniPreserve = Boolean.Parse(this.SniPreserveValue);
        }

        if (!String.IsNullOrEmpty(this.ConnectTimeoutValue))
        {
            this.ConnectTimeout = Int32.Parse(this.ConnectTimeoutValue);
        }

        if (!String.IsNullOrEmpty(this.NegotiateTimeoutValue))
        {
            this.NegotiateTimeout = Int32.Parse(this.NegotiateTimeoutValue);
        }

        if (!String.IsNullOrEmpty(this.WaitForNegotiateValue))
        {
            this.WaitForNegotiate = Boolean.Parse(this.WaitForNegotiateValue);
        }

        if (!String.IsNullOrEmpty(this.ValidationOptionsValue))
        {
            // For example, "AcceptAll, IgnoreInvalidTime" passes the list regex and is handed to
            // the helper as one string.
            this.ValidationOptions = TlsFormatHelpers.ParseCertValidationOptions(this.ValidationOptionsValue);
        }

        if (!String.IsNullOrEmpty(this.LogClientHelloInDebugValue))
        {
            this.LogClientHelloInDebug = Boolean.Parse(this.LogClientHelloInDebugValue);
        }

        if (!String.IsNullOrEmpty(this.IgnoreHttpParserErrorsValue))
        {
            this.IgnoreHttpParserErrors = Boolean.Parse(this.IgnoreHttpParserErrorsValue);
        }
    }

    /// <summary>
    /// The protocol is parsed ignoring case, so "https" and "HTTPS" both give the same Protocol
    /// value. The TLS version list goes to TlsFormatHelpers.ParseTlsVersion as one string.
    /// </summary>
    static Endpoint createEndpoint(string endpoint, string protocol, string tlsVersions) =>
        new Endpoint
        {
            Address = getHost(endpoint),
            Port = getPort(endpoint),
            Protocol = Enum.Parse<Protocol>(protocol, true),
            TlsVersions = TlsFormatHelpers.ParseTlsVersion(tlsVersions),
        };

    /// <summary>
    /// Splits at the last colon, so a host that contains colons keeps them: "::1:443" gives "::1".
    /// A leading colon gives null, meaning no host, as in ":8080". Text with no colon throws
    /// FluentValidation's ValidationException.
    /// </summary>
    static string? getHost(string endpoint)
    {
        int colonPos;

        colonPos = endpoint.LastIndexOf(':');
        if (colonPos < 0)
        {
            throw new ValidationException($"Invalid host.");
        }

        if (colonPos == 0)
        {
            return null;
        }

        return endpoint.Substring(0, colonPos);
    }

    /// <summary>
    /// Reads the text after the last colon. No colon, or a colon as the last character as in
    /// "host:", throws "Invalid port.". Text that Int32.TryParse rejects, including numbers out of
    /// Int32 range, throws "Port has to be a number.". For example, "localhost:8443" gives 8443.
    /// </summary>
    static int getPort(string endpoint)
    {
        int colonPos;

        colonPos = endpoint.LastIndexOf(':');

        if (colonPos < 0 || colonPos >= endpoint.Length - 1)
        {
            throw new ValidationException($"Invalid port.");
        }

        string portString;

        portString = endpoint.Substring(colonPos + 1);

        if (!Int32.TryParse(portString, out var port))
        {
            throw new ValidationException("Port has to be a number.");
        }

        return port;
    }
}

/// <summary>
/// Holds one side of a tunnel as built by createEndpoint. Address is null only when the text began
/// with a colon, which only the "in" pattern allows.
/// </summary>
public class Endpoint
{
    public string? Address { get; set; }
    public int Port { get; set; }
    /// <summary>
    /// Parsed from the in-protocol or out-protocol text, ignoring case.
    /// </summary>
    public Protocol Protocol { get; set; }
    /// <summary>
    /// Parsed from a list of TLS versions separated by commas, such as the default "TLS12,TLS13".
    /// </summary>
    public TlsVersion TlsVersions { get; set; }
}
#pragma warning restore 1591
