using System.Text.Json.Serialization;
using Rebex.Net;
using Rebex.TlsProxy.Util;
using Rebex.TlsProxy.Util.Serialization;
using YamlMemberAttribute = YamlDotNet.Serialization.YamlMemberAttribute;
using LogEventLevel = Serilog.Events.LogEventLevel;
using System.Net;

namespace Rebex.TlsProxy.Config
{
    /// <summary>
    /// Main configuration file.
    /// </summary>
	public class TlsProxyConfiguration
	{

		/// <summary>
		/// Global settings.
		/// </summary>
		public GlobalSection Globals { get; set; }
        /// <summary>
        /// The tunnels
        /// </summary>
        public Tunnel[] Tunnels { get; set; } = new Tunnel[0];

        /// <summary>
        /// Ip filters.
        /// </summary>
        [YamlMember(Alias = "ipFilter")]
        public IPFilterSection IPFilter { get; set; } = new IPFilterSection();

        /// <summary>
        /// The logging section.
        /// </summary>
		public LoggingSection Logging { get; set; } = new LoggingSection();

        /// <summary>
        /// Single tunnel.
        /// </summary>
		public class Tunnel
		{
			/// <summary>
			/// Tunnel name.
			/// </summary>
			public string Name { get; set; }

            /// <summary>
            /// 'In' endpoint.
            /// </summary>
			/// <see cref="Endpoint.Address"/>
			/// <see cref="Endpoint.Port"/>
            public Endpoint In { get; set; } = new Endpoint();

            /// <summary>
            /// 'Out' endpoint.
            /// </summary>
			/// <see cref="Endpoint.Address"/>
			/// <see cref="Endpoint.Port"/>
            public Endpoint Out { get; set; } = new Endpoint();

            /// <summary>
            /// Size of the DH key used in key exchange.
            /// </summary>
            /// <value>
            /// The size of the DH key.
            /// </value>
            [YamlMember(Alias = DHKeySizeName)]
            public int? DHKeySize { get; set; }

            /// <summary>
            /// The name of 'dhKeySize' property in YAML format.
            /// </summary>
            public const string DHKeySizeName = "dhKeySize";


            /// <summary>
            /// Path to a certificate file that is used for the first
            /// part of TLS handshake to offer the domain name for which this
            /// proxy authenticates.
            /// </summary>
            public string Certificate { get; set; }

            /// <summary>
            /// Paths to CA certificate files that form a chain of authorities
            /// for the certificate. This is usually a public certificate of CA and possibly
            /// intermediate CAs.
            /// </summary>
            public string[] IntermediateCertificates { get; set; }

            /// <summary>
            /// Idle time in seconds, when a session will be terminated.
            /// Set to zero to disable timeout.
            /// </summary>
            public int IdleTimeout { get; set; } = 120;

			/// <summary>
			/// Specifies, which domain names will be translated using this rule.
			/// </summary>
			public string ServerNames { get; set; }

            /// <summary>
            /// If specified, server name will be replaced by this string
            /// in a client hello handshake passed to the Out endpoint.
            /// </summary>
            public string SniOverride { get; set; }

            /// <summary>
            /// If specified, value of host header will be replaced by this string
            /// in a http request passed to the Out endpoint.
            /// Only used when Out protocol is Http.
            /// </summary>
            public string HttpHostOverride { get; set; }

            /// <summary>
            /// Indicates, whether the HTTP protocol should add header X-Real-Ip to request.
            /// </summary>
            [YamlMember(Alias = "httpXRealIp")]
            public bool? Http_X_Real_Ip { get; set; }

            /// <summary>
            /// The name of 'httpXRealIp' property in YAML format.
            /// </summary>
            public const string Http_X_Real_Ip_Name = "httpXRealIp";

            /// <summary>
            /// Indicates, whether the HTTP protocol should add header X-Forwarded-For to request.
            /// </summary>
            [YamlMember(Alias = "httpXForwardedFor")]
            public bool? Http_X_Forwarded_For { get; set; }

            /// <summary>
            /// The name of 'httpXForwardedFor' property in YAML format.
            /// </summary>
            public const string Http_X_Forwarded_For_Name = "httpXForwardedFor";

            /// <summary>
            /// Format in which the HTTP protocol should add header X-Ssl-Cert to request.
            /// </summary>
            [YamlMember(Alias = "httpXSslCert")]
            public HttpHeaderFormat? Http_X_Ssl_Cert { get; set; }

            /// <summary>
            /// The name of 'httpXSslCert' property in YAML format.
            /// </summary>
            public const string Http_X_Ssl_Cert_Name = "httpXSslCert";

            /// <summary>
            /// Gets or sets a value indicating whether [request client certificate].
            /// </summary>
            /// <value>
            ///   <c>true</c> if [request client certificate]; otherwise, <c>false</c>.
            /// </value>
            public bool? RequestClientCertificate { get; set; }
            /// <summary>
            /// Name of a PEM file that contains the certificates accepted for client authentication.
            /// </summary>
            public string ClientCertificatesFile { get; set; }

            /// <summary>
            /// Name of a PEM file that contains the certificate that is used in TLS handshake when connecting to remote endpoint.
            /// </summary>
            public string OutClientCertificate { get; set; }
            /// <summary>
            /// Gets or sets the path of the certificate. Must be utilized with CertificateKey.
            /// </summary>
            /// <value>
            /// The path of the certificate. Must be utilized with CertificateKey.
            /// </value>
            public string CertificatePath { get; set; }

            /// <summary>
            /// Gets or sets the path of the certificate key. Must be utilized with CertificatePath.
            /// </summary>
            /// <value>
            /// The path of the certificate key. Must be utilized with CertificatePath.
            /// </value>
            public string CertificateKeyPath { get; set; }
            /// <summary>
            /// Gets or sets the certificate password.
            /// </summary>
            /// <value>
            /// The certificate password.
            /// </value>
            public string CertificatePassword { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [SNI preserve].
            /// </summary>
            /// <value>
            /// <c>true</c> if [SNI preserve]; otherwise, <c>false</c>.
            /// </value>
            public bool? SniPreserve { get; set; }
            /// <summary>
            /// Gets or sets a value indicating whether [ignore HTTP parser errors].
            /// </summary>
            /// <value>
            ///   <c>true</c> if [ignore HTTP parser errors]; otherwise, <c>false</c>.
            /// </value>
            public bool? IgnoreHttpParserErrors { get; set; }
            /// <summary>
            /// Gets or sets the connect timeout.
            /// </summary>
            /// <value>
            /// The connect timeout.
            /// </value>
            public int? ConnectTimeout { get; set; }
            /// <summary>
            /// Gets or sets the negotiate timeout.
            /// </summary>
            /// <value>
            /// The negotiate timeout.
            /// </value>
            public int? NegotiateTimeout { get; set; }

            /// <summary>
            /// Gets or sets a value indicating whether [wait for negotiate].
            /// </summary>
            /// <value>
            /// <c>true</c> if [wait for negotiate]; otherwise, <c>false</c>.
            /// </value>
            public bool? WaitForNegotiate { get; set; }

            /// <summary>
            /// Gets or sets validation options
            /// </summary>
            /// <value>
            /// Validation options
            /// </value>
            public CertValidationOptions? ValidationOptions { get; set; }

            /// <summary>
            /// Gets or sets the bool value indicating whether to log SNI in client hello in a debug log level.
            /// </summary>
            /// <value>
            ///   <c>true</c> if [log debug for client hello]; otherwise, <c>false</c>.
            /// </value>
            public bool? LogClientHelloInDebug { get; set; }
        }

        /// <summary>
        /// Single endpoint definition.
        /// </summary>
		public class Endpoint
		{
			/// <summary>
			/// Protocol this endpoint uses.
			/// </summary>
			public Protocol Protocol { get; set; } = Protocol.Plain;

            /// <summary>
            /// Hostname or numerical address to bind to/connect to.
            /// </summary>
            public string Address { get; set; }

            /// <summary>
            /// Service port number to bind to/connect to.
            /// </summary>
            [YamlMember(Alias = "port")]
            public int? PortValue { get; set; }
            /// <summary>
            /// Throws InvalidOperationException when no port was configured; check PortValue first
            /// when the value may be absent.
            /// </summary>
            [JsonIgnore, YamlDotNet.Serialization.YamlIgnore]
            public int Port { get => PortValue.Value; }
            

            /// <summary>
            /// TLS protocol version to use on incoming interface or ciphersuites to use with outgoing interface.
            /// </summary>
            [YamlMember(Alias = "tlsVersions")]
            public TlsVersion? TlsVersionsValue { get; set; }
            /// <summary>
            /// Excluded from serialization so that only the raw nullable value is written back and
            /// an absent setting stays absent.
            /// </summary>
            [JsonIgnore, YamlDotNet.Serialization.YamlIgnore]
            public TlsVersion TlsVersions
            { 
                // With no tlsVersions set, TLS 1.2 and TLS 1.3 are both allowed.
                get => TlsVersionsValue.GetValueOrDefault(TlsVersion.TLS12 | TlsVersion.TLS13);
            }
        }
	}


    /// <summary>
    /// Allow and deny lists of address ranges; both default to empty arrays rather than null.
    /// </summary>
    public class IPFilterSection
    {
        /// <summary>
        /// Gets or sets the allow filters.
        /// </summary>
        /// <value>
        /// The allow filters.
        /// </value>
        public IpAddressRange[] Allow { get; set; } = new IpAddressRange[0];

        /// <summary>
        /// Gets or sets the deny filters.
        /// </summary>
        /// <value>
        /// The deny filters.
        /// </value>
        public IpAddressRange[] Deny { get; set; } = new IpAddressRange[0];
    }

	/// <summary>
	/// Global and Access are created by default, so code reading them never sees null unless the
	/// YAML sets them so.
	/// </summary>
	public class LoggingSection
	{
		/// <summary>
		/// Global logging section.
		/// </summary>
        public LogSection Global { get; set; } = new LogSection();

        /// <summary>
        /// Access log section.
        /// </summary>
        public LogSection Access { get; set; } = new LogSection();

        
        /// <summary>
        /// Individual backend logging section.
        /// </summary>
		public class LogSection
		{
            /// <summary>
            /// Raw text from YAML; an empty string, the default, means no location is configured.
            /// </summary>
            [YamlMember(Alias = "location")]
            public string LocationValue { get; set; } = "";
            /// <summary>
            /// File or directory name for 'File' backend or URI for 'Uri' backend.
            /// </summary>
            [YamlDotNet.Serialization.YamlIgnore]
            public string Location
            {
                // Blank or whitespace-only values give null, and any other value is resolved
                // through AppPaths.ResolvePath.
                get => !string.IsNullOrWhiteSpace(LocationValue) ? AppPaths.ResolvePath(LocationValue) : null; 
            }


            /// <summary>
            /// The name of 'location' property in JSON or YAML format.
            /// </summary>
            public const string LocationName = "location";

            /// <summary>
            /// Minimum log level for this backend.
            /// </summary>
            [YamlMember(Alias = "minLevel")]
            public LogEventLevel MinLogLevel { get; set; } = LogEventLevel.Information;

            /// <summary>
            /// Write also Rebex network component logs
            /// </summary>
            public bool? UseRebexLog { get; set; }
            /// <summary>
            /// Rebex log level, when <see cref="UseRebexLog"/> is true.
            /// </summary>
            public LogEventLevel? RebexLogLevel { get; set; }
		}
    }

	/// <summary>
	/// Every setting here is nullable, so an unset value can be told apart from an explicit one;
	/// unlike the other sections, Globals itself has no default instance and stays null when
	/// absent.
	/// </summary>
	public class GlobalSection
	{
        /// <summary>
        /// Gets or sets the certificates reload interval.
        /// </summary>
        /// <value>
        /// The certificates reload interval.
        /// </value>
        public int? CertificatesReloadMinutes { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [disable TLS session cache].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [disable TLS session cache]; otherwise, <c>false</c>.
        /// </value>
        public bool? DisableTlsSessionCache { get; set; }
        /// <summary>
        /// Gets or sets the garbage collection timeout.
        /// </summary>
        /// <value>
        /// The garbage collection timeout.
        /// </value>
        public int? GarbageCollectionTimeout { get; set; }

        /// <summary>
        /// Gets or sets the service memory endpoint.
        /// </summary>
        /// <value>
        /// The service memory endpoint.
        /// </value>
        public System.Net.IPEndPoint ServiceMemoryEndPoint { get; set; }

        /// <summary>
        /// Gets or sets validation options
        /// </summary>
        /// <value>
        /// Validation options
        /// </value>
        public Rebex.TlsProxy.Util.CertValidationOptions? ValidationOptions { get; set; }
    }
}
