using System;
using System.Collections.Generic;
using Rebex;
using Rebex.Net;

/// <summary>
/// The TLS parameters of a socket: which end it is, the versions, cipher suites, curves and
/// signature algorithms it allows, its certificates and how it checks the peer's.
/// </summary>
public class ConnectionTarget
{
	/// <summary>
	/// The curves allowed by default, in the classic TLS wire numbering.
	/// </summary>
	internal static readonly AlgorithmIds[] DefaultCurves =
	{
		AlgorithmIds.Curve25519,
		AlgorithmIds.EcdhNistP256,
		AlgorithmIds.EcdhNistP384,
		AlgorithmIds.EcdhNistP521,
		AlgorithmIds.BrainpoolP256r1,
		AlgorithmIds.BrainpoolP384r1,
		AlgorithmIds.BrainpoolP512r1,
	};

	public ConnectionTarget()
	{
		ConnectionEnd = TlsConnectionEnd.Client;
		AllowedVersions = TlsVersion.TLS12 | TlsVersion.TLS13;
		AllowedSuites = TlsCipherSuite.None;
		AllowedCurves = DefaultCurves;
		TicketCount = 2;
	}

	/// <summary>
	/// Which end of the connection the socket is.
	/// </summary>
	public TlsConnectionEnd ConnectionEnd { get; set; }

	internal HandshakeMode HandshakeMode { get; set; }

	internal ResponseFlags Flags { get; set; }

	public TlsVersion AllowedVersions { get; set; }

	/// <summary>
	/// Whether a server asks the client for a certificate, and whether it refuses a client that
	/// sends none (TLS 1.3; see TlsVersionSet).
	/// </summary>
	internal TlsVersionSet Versions { get; set; }

	/// <summary>
	/// SSL 3.0 is refused unless this is set (RFC 7568).
	/// </summary>
	public bool AllowDeprecatedVersions { get; set; }

	/// <summary>
	/// The allowed cipher suites; None leaves the choice to the engine's defaults.
	/// </summary>
	public TlsCipherSuite AllowedSuites { get; set; }

	/// <summary>
	/// The smallest Diffie-Hellman group, in bits, accepted or offered; 0 leaves the engine default.
	/// </summary>
	public int DhKeySize { get; set; }

	internal AlgorithmIds[] AllowedCurves { get; set; }

	/// <summary>
	/// When set, P-521 is not offered once X25519 has been.
	/// </summary>
	internal bool ldu { get; set; }

	/// <summary>
	/// TlsSocket.IsEmsRequired reads this: with TLS 1.3 among the enabled versions, the socket then
	/// negotiates through the TLS 1.3 core (SelectCore), handing over to TLS 1.2 when the peer needs it.
	/// </summary>
	public bool RequireEms { get; set; } = true;

	/// <summary>
	/// The server name sent in the SNI extension (client) or the name asked for (server).
	/// </summary>
	public string ServerName { get; set; }

	/// <summary>
	/// The certificate a server presents when no other is chosen for the client's server name.
	/// </summary>
	public CertificateChain Listener { get; set; }

	/// <summary>
	/// The certificates chosen for this connection (server end), the first one matching the
	/// negotiated key exchange is used.
	/// </summary>
	public CertificateChain[] Certificates { get; set; }

	/// <summary>
	/// Checks the peer's certificate chain.
	/// </summary>
	internal CertificateValidatorBase CertificateValidator { get; set; }

	/// <summary>
	/// Gives the certificate a client presents when the server asks for one.
	/// </summary>
	internal CertificateRequestHandler ClientCertificateHandler { get; set; }

	/// <summary>
	/// How many session tickets a TLS 1.3 server issues.
	/// </summary>
	public int TicketCount { get; set; }

	/// <summary>
	/// A ClientHello already received by a core that had to hand the connection over to another one.
	/// </summary>
	internal ClientHelloState PendingClientHello { get; set; }

	/// <summary>
	/// True when the curve is allowed and usable with this protocol version.
	/// </summary>
	internal bool ijw(AlgorithmIds curve, TlsProtocolVersion version)
	{
		if (AllowedCurves == null || Array.IndexOf(AllowedCurves, curve) < 0)
			return false;

		return TlsHelloWriter.IsCurveSupported(version, curve);
	}

	/// <summary>
	/// The TLS 1.2 signature algorithms this side accepts, by wire value.
	/// </summary>
	internal SignatureAlgorithmTable GetAllowedSignatureAlgorithms()
	{
		var table = new Dictionary<Tls12SignatureAlgorithm, SignatureScheme2>();
		foreach (SignatureScheme2 scheme in SignatureScheme2.EnumerateAll())
		{
			if (scheme.Tls12SignatureScheme.HasValue && !table.ContainsKey(scheme.Tls12SignatureScheme.GetValue()))
				table.Add(scheme.Tls12SignatureScheme.GetValue(), scheme);
		}

		return new SignatureAlgorithmTable(table);
	}

	/// <summary>
	/// The name of the server the connection is for, for logs.
	/// </summary>
	internal string GetName() => string.IsNullOrEmpty(ServerName) ? "TLS" : ServerName;

	/// <summary>
	/// A shallow copy; the arrays and objects it refers to are shared.
	/// </summary>
	public ConnectionTarget Clone() => (ConnectionTarget)MemberwiseClone();
}

/// <summary>
/// The signature algorithms a ConnectionTarget allows, by TLS 1.2 wire value.
/// </summary>
internal sealed class SignatureAlgorithmTable
{
	public SignatureAlgorithmTable(Dictionary<Tls12SignatureAlgorithm, SignatureScheme2> table)
	{
		hki = table;
	}

	public readonly Dictionary<Tls12SignatureAlgorithm, SignatureScheme2> hki;
}
