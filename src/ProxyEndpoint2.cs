/*
 * Holds the settings for one proxy tunnel: listening and target endpoints, protocols, TLS
 * versions, timeouts, SNI and HTTP header options, and client certificate rules. One constructor
 * builds a minimal endpoint from a name, a numeric protocol code and a listening address, using
 * fixed default timeouts. The other copies a tunnel configuration, turning second counts into
 * milliseconds, filling unset options with defaults, splitting the server name list and loading
 * certificate rules from a file under the configuration directory. The two ProxyEndpoint
 * references are exposed only through their certificates, and LogClientHelloInDebug is the one
 * property with a setter.
 */
using Rebex.TlsProxy;
using Rebex.TlsProxy.Config;
using Rebex.TlsProxy.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using Rebex.Net;
#nullable disable

public class ProxyEndpoint2
{
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly string fullName;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly string shortName;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly int inPort;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly int outPort;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly IPEndPoint inEndPoint;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly Protocol inProtocol;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly TlsVersion inTlsVersion;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly EndPoint outEndPoint;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly Protocol outProtocol;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly TlsVersion outTlsVersion;
  /// <summary>
  /// Optional endpoint whose Certificate is returned by InContext; null when none was passed in.
  /// </summary>
  private ProxyEndpoint inContext;
  private ProxyEndpoint outContext;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly int idleTimeoutMs;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly int connectTimeoutMs;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly int negotiateTimeoutMs;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly int? dhKeySize;
  /// <summary>
  /// Filled by the configuration constructor, empty when no names are configured; the
  /// name-and-address constructor never assigns it, so it stays null there, as does
  /// clientCertificates.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly IList<string> serverNames;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly bool sniPreserve;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly string sniOverride;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly string httpHostOverride;
  /// <summary>
  /// True for any non-empty override, so a whitespace-only HttpHostOverride still counts as set.
  /// </summary>
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly bool hasHostOverride;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly bool httpXRealIp;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly bool httpXForwardedFor;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly HttpHeaderFormat? httpXSslCert;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly bool requestClientCertificate;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly CertificateRules clientCertificates;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly bool? ignoreHttpParserErrors;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly bool waitForNegotiate;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private readonly CertValidationOptions? validationOptions;
  [DebuggerBrowsable(DebuggerBrowsableState.Never)]
  private bool logClientHelloInDebug;

  public string FullName => this.fullName;

  public string ShortName => this.shortName;

  public int InPort => this.inPort;

  public int OutPort => this.outPort;

  public IPEndPoint InEndPoint => this.inEndPoint;

  public Protocol InProtocol => this.inProtocol;

  public TlsVersion InTlsVersion => this.inTlsVersion;

  public EndPoint OutEndPoint => this.outEndPoint;

  public Protocol OutProtocol => this.outProtocol;

  public TlsVersion OutTlsVersion => this.outTlsVersion;

  /// <summary>
  /// Returns null when no inbound ProxyEndpoint was supplied, otherwise whatever certificate chain
  /// that endpoint holds.
  /// </summary>
  public CertificateChain InContext
  {
    get
    {
      ProxyEndpoint inContext = this.inContext;
      return inContext == null ? (CertificateChain) null : inContext.Certificate;
    }
  }

  public CertificateChain OutContext
  {
    get
    {
      ProxyEndpoint outContext = this.outContext;
      return outContext == null ? (CertificateChain) null : outContext.Certificate;
    }
  }

  public int IdleTimeoutMs => this.idleTimeoutMs;

  public int ConnectTimeoutMs => this.connectTimeoutMs;

  public int NegotiateTimeoutMs => this.negotiateTimeoutMs;

  public int? DhKeySize => this.dhKeySize;

  public IList<string> ServerNames => this.serverNames;

  public bool SniPreserve => this.sniPreserve;

  public string SniOverride => this.sniOverride;

  public string HttpHostOverride => this.httpHostOverride;

  public bool HasHostOverride => this.hasHostOverride;

  public bool HttpXRealIp => this.httpXRealIp;

  public bool HttpXForwardedFor => this.httpXForwardedFor;

  public HttpHeaderFormat? HttpXSslCert => this.httpXSslCert;

  public bool RequestClientCertificate => this.requestClientCertificate;

  public CertificateRules ClientCertificates => this.clientCertificates;

  public bool? IgnoreHttpParserErrors => this.ignoreHttpParserErrors;

  public bool WaitForNegotiate => this.waitForNegotiate;

  public CertValidationOptions? ValidationOptions => this.validationOptions;

  /// <summary>
  /// The one property that can change after construction; the configuration constructor seeds it
  /// from the tunnel setting.
  /// </summary>
  public bool LogClientHelloInDebug
  {
    get => this.logClientHelloInDebug;
    set => this.logClientHelloInDebug = value;
  }

  /// <summary>
  /// inProtocol, both TLS versions and outPort keep their default values here, and the outbound
  /// endpoint is a placeholder of any address with port 0.
  /// </summary>
  public ProxyEndpoint2(string name, ResultCode protocol, IPEndPoint ep)
  {
    if (name == null) throw new ArgumentNullException(nameof (name));
    this.fullName = name;
    this.shortName = name;
    // Codes below 100 are rejected; any other value is cast straight to Protocol without checking
    // that it names a defined member.
    if ((int) protocol < 100) throw new ArgumentOutOfRangeException(nameof (protocol));
    this.outProtocol = (Protocol) protocol;
    if (ep == null) throw new ArgumentNullException(nameof (ep));
    this.inEndPoint = ep;
    this.outEndPoint = (EndPoint) new IPEndPoint(IPAddress.Any, 0);
    // These defaults are 120 s idle, 30 s connect and 45 s negotiate, the same connect and
    // negotiate values the configuration constructor falls back to.
    this.idleTimeoutMs = 120000;
    this.outPort = 0;
    this.inPort = ep.Port;
    this.connectTimeoutMs = 30000;
    this.negotiateTimeoutMs = 45000;
  }

  /// <summary>
  /// tunnel is dereferenced without a null check, so it and its In and Out sections must be
  /// present.
  /// </summary>
  public ProxyEndpoint2(
    Rebex.TlsProxy.Config.TlsProxyConfiguration.Tunnel tunnel,
    string fullName,
    string shortName,
    IPAddress inAddress,
    string outAddress,
    ProxyEndpoint inContext,
    ProxyEndpoint outContext)
  {
    if (fullName == null) throw new ArgumentNullException(nameof (fullName));
    this.fullName = fullName;
    if (shortName == null) throw new ArgumentNullException(nameof (shortName));
    this.shortName = shortName;
    // inAddress is checked here but only used once the inbound port is known.
    if (inAddress == (IPAddress) null) throw new ArgumentNullException(nameof (inAddress));
    if (outAddress == null) throw new ArgumentNullException(nameof (outAddress));
    this.inPort = tunnel.In.Port;
    this.outPort = tunnel.Out.Port;
    this.inEndPoint = new IPEndPoint(inAddress, this.inPort);
    // A literal IP address becomes an IPEndPoint; anything else is kept as a host name for later
    // resolution.
    this.outEndPoint = ProxyEndpoint2.CreateEndPoint(outAddress, this.outPort);
    this.inProtocol = tunnel.In.Protocol;
    this.outProtocol = tunnel.Out.Protocol;
    this.inTlsVersion = tunnel.In.TlsVersions;
    this.outTlsVersion = tunnel.Out.TlsVersions;
    // When either side is an HTTP protocol, the first matching branch promotes the other side: In
    // Plain with Out HTTPS gives In HTTP, and In HTTP with Out TLS gives Out HTTPS. The else-if
    // chain changes at most one side.
    if (TlsFormatHelpers.IsHttpProtocol(this.inProtocol) || TlsFormatHelpers.IsHttpProtocol(this.outProtocol))
    {
      if (this.inProtocol == Protocol.Plain)
        this.inProtocol = Protocol.HTTP;
      else if (this.inProtocol == Protocol.TLS)
        this.inProtocol = Protocol.HTTPS;
      else if (this.outProtocol == Protocol.Plain)
        this.outProtocol = Protocol.HTTP;
      else if (this.outProtocol == Protocol.TLS)
        this.outProtocol = Protocol.HTTPS;
    }
    // IdleTimeout has no fallback, so a configured 60 becomes 60000 ms and an unset 0 stays 0.
    this.idleTimeoutMs = tunnel.IdleTimeout * 1000;
    // Unset connect and negotiate timeouts become 30000 and 45000 ms.
    this.connectTimeoutMs = (tunnel.ConnectTimeout ?? 30) * 1000;
    this.negotiateTimeoutMs = (tunnel.NegotiateTimeout ?? 45) * 1000;
    this.waitForNegotiate = tunnel.WaitForNegotiate ?? false;
    this.dhKeySize = tunnel.DHKeySize;
    // SNI is preserved unless the configuration turns it off.
    this.sniPreserve = tunnel.SniPreserve ?? true;
    this.sniOverride = tunnel.SniOverride;
    this.serverNames = (IList<string>) new List<string>();
    // The comma list is trimmed and blank entries dropped: "a, ,b " yields "a" and "b". Duplicates
    // are kept in order.
    if (!string.IsNullOrWhiteSpace(tunnel.ServerNames))
    {
      foreach (string str in tunnel.ServerNames.Split(','))
      {
        string s = str.Trim();
        if (s.Length > 0)
          this.serverNames.Add(s);
      }
    }
    this.httpHostOverride = tunnel.HttpHostOverride;
    this.hasHostOverride = !string.IsNullOrEmpty(tunnel.HttpHostOverride);
    this.httpXRealIp = tunnel.Http_X_Real_Ip ?? false;
    this.httpXForwardedFor = tunnel.Http_X_Forwarded_For ?? false;
    this.httpXSslCert = tunnel.Http_X_Ssl_Cert;
    this.requestClientCertificate = tunnel.RequestClientCertificate ?? false;
    this.ignoreHttpParserErrors = tunnel.IgnoreHttpParserErrors;
    this.validationOptions = tunnel.ValidationOptions;
    this.LogClientHelloInDebug = tunnel.LogClientHelloInDebug ?? false;
    this.inContext = inContext;
    this.outContext = outContext;
    // With no file configured the shared null policy instance is used and the constructor stops
    // here.
    if (string.IsNullOrWhiteSpace(tunnel.ClientCertificatesFile))
    {
      this.clientCertificates = CertificateRules.NullCertificatePolicyInstance;
      return;
    }
    // Path.Combine returns the configured path unchanged when it is absolute, so relative names
    // resolve against the configuration directory.
    string path = Path.Combine(AppPaths.ConfigDirectory, tunnel.ClientCertificatesFile);
    this.clientCertificates = CertificateRules.LoadFromFile(path, null);
  }

  public override string ToString() => this.FullName;

  /// <summary>
  /// Chooses between an IP endpoint and a DNS endpoint by whether host parses as an address; IPv6
  /// literals without brackets parse too.
  /// </summary>
  private static EndPoint CreateEndPoint(string host, int port)
  {
    IPAddress address;
    return IPAddress.TryParse(host, out address) ? (EndPoint) new IPEndPoint(address, port) : (EndPoint) new ProxyEndpoint2.DnsHostEndPoint(host, port);
  }

  /// <summary>
  /// DnsEndPoint subclass that only changes how the endpoint is shown.
  /// </summary>
  private class DnsHostEndPoint : DnsEndPoint
  {
    public DnsHostEndPoint(string host, int port)
      : base(host, port)
    {
    }

    /// <summary>
    /// Prints host:port, dropping the address-family prefix that DnsEndPoint puts in its own text.
    /// </summary>
    public override string ToString() => $"{Host}:{Port}";
  }
}
