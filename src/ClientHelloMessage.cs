using System;
using System.Collections.Generic;

using Rebex.Net.Tls13;

/// <summary>
/// Settings of one TLS 1.3 handshake, client or server side: what to offer in the ClientHello or
/// to accept from it, the session resumption and the services the states use. Not the wire
/// message (see <see cref="ClientHelloMessage2"/>).
/// </summary>
internal class ClientHelloMessage : IDisposable
{
	public ClientHelloMessage()
	{
		SupportedVersions = ProtocolVersion3.Tls13;
		RawCipherSuites = new ushort[]
		{
			(ushort)StandardCipherSuite.TLS_AES_128_GCM_SHA256,
			(ushort)StandardCipherSuite.TLS_AES_256_GCM_SHA384,
			(ushort)StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256,
		};
		SupportedGroups = new NamedGroup2[]
		{
			NamedGroup2.x25519, NamedGroup2.secp256r1, NamedGroup2.secp384r1, NamedGroup2.secp521r1,
			NamedGroup2.ffdhe2048, NamedGroup2.ffdhe3072, NamedGroup2.ffdhe4096,
		};
		KeyShareEnabled = true;
		KeyShareGroups = new List<GroupSelection> { new GroupSelection(NamedGroup2.x25519, true), new GroupSelection(NamedGroup2.secp256r1, true) };
		SignatureAlgorithms = new SignatureScheme3[]
		{
			SignatureScheme3.ecdsa_secp256r1_sha256, SignatureScheme3.ecdsa_secp384r1_sha384, SignatureScheme3.ecdsa_secp521r1_sha512,
			SignatureScheme3.ed25519,
			SignatureScheme3.rsa_pss_rsae_sha256, SignatureScheme3.rsa_pss_rsae_sha384, SignatureScheme3.rsa_pss_rsae_sha512,
			SignatureScheme3.rsa_pss_pss_sha256, SignatureScheme3.rsa_pss_pss_sha384, SignatureScheme3.rsa_pss_pss_sha512,
			SignatureScheme3.rsa_pkcs1_sha256, SignatureScheme3.rsa_pkcs1_sha384, SignatureScheme3.rsa_pkcs1_sha512,
		};
		PskKeyExchangeModes = PskKeyExchangeMode.psk_dhe_ke;
		SessionTickets = OneOrManyFactory.Empty<SessionTicket>();
		SessionResumption = Optional<ResumptionOptions>.None;
		SessionCache = Optional<SessionCacheBase>.None;
		CacheBinding = new SessionCacheBinding();
		Target = Optional<ConnectionTarget>.None;
		Providers = ProviderSet.Shared;
		RecordCounter = new RecordCounter();
	}

	/// <summary>
	/// Versions offered in (client) or accepted from (server) the supported_versions extension.
	/// </summary>
	public OneOrMany<ProtocolVersion3> SupportedVersions { get; set; }

	/// <summary>
	/// Allowed cipher suites, in the order of preference.
	/// </summary>
	public ByteSegment<ushort> RawCipherSuites { get; set; }

	public ByteSegment<NamedGroup2> SupportedGroups { get; set; }

	/// <summary>
	/// Whether the client sends key shares in its first ClientHello.
	/// </summary>
	public bool KeyShareEnabled { get; set; }

	/// <summary>
	/// Groups the client generates key shares for; disabled entries are skipped.
	/// </summary>
	public IReadOnlyList<GroupSelection> KeyShareGroups { get; set; }

	public ByteSegment<SignatureScheme3> SignatureAlgorithms { get; set; }

	public OneOrMany<PskKeyExchangeMode> PskKeyExchangeModes { get; set; }

	/// <summary>
	/// Server name sent in the server_name extension.
	/// </summary>
	public ServerName2 ServerName { get; set; }

	public bool DisableServerNameIndication { get; set; }

	public bool EarlyDataEnabled { get; set; }

	public bool EmptyExtensionEnabled { get; set; }

	public bool StatusRequestEnabled { get; set; }

	public bool PaddingEnabled { get; set; }

	/// <summary>
	/// Length the ClientHello is padded to when padding is enabled.
	/// </summary>
	public int PaddingLength { get; set; }

	/// <summary>
	/// The client's TLS parameters, which also decide whether an older version may follow.
	/// </summary>
	public Optional<ConnectionTarget> Target { get; set; }

	/// <summary>
	/// Session tickets the client may resume from.
	/// </summary>
	public OneOrMany<SessionTicket> SessionTickets { get; set; }

	/// <summary>
	/// Server: the session resumption options.
	/// </summary>
	public Optional<ResumptionOptions> SessionResumption { get; set; }

	/// <summary>
	/// Server: the session cache configured for resumption.
	/// </summary>
	public Optional<SessionCacheBase> SessionCache { get; set; }

	/// <summary>
	/// Server: the session ticket store taken from <see cref="SessionCache"/>.
	/// </summary>
	public SessionCacheBinding CacheBinding { get; }

	/// <summary>
	/// Server: the certificate authorities accepted from clients are those for this server name.
	/// </summary>
	public ServerName2 CertificateAuthorities { get; set; }

	/// <summary>
	/// Whether post-handshake client authentication is allowed.
	/// </summary>
	public bool Enabled { get; set; }

	/// <summary>
	/// Services that replace the state factory's own for this handshake.
	/// </summary>
	public ProviderSet Providers { get; set; }

	/// <summary>
	/// Record sequence counter of the connection, passed to the key schedules.
	/// </summary>
	public RecordCounter RecordCounter { get; set; }

	/// <summary>
	/// The settings own none of the objects they refer to.
	/// </summary>
	public void Dispose()
	{
	}

	internal class ResumptionOptions
	{
		/// <summary>
		/// Whether a ClientHello without a server name may not resume a session.
		/// </summary>
		public bool RequireServerName { get; set; } = true;
	}

	internal class SessionCacheBinding
	{
		public Optional<CachedSession> Session { get; set; }
	}
}
