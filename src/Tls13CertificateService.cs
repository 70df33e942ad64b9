using System.Linq;
using Rebex.Net;
using Rebex.Security.Certificates;

/// <summary>
/// Certificate services of a TlsSocket's TLS 1.3 channel, answered from the socket's settings: the
/// client validates the server's chain with the configured validator, the server authenticates with
/// the first of its chains whose key the client can verify; asked for a client certificate, the client
/// sends the chain of its ClientCertificateHandler, if it has one. No certificate authorities are named.
/// </summary>
internal class Tls13CertificateService : TlsCertificateVerify
{
	private readonly ConnectionTarget _settings;
	private readonly TlsSocket _owner;

	public Tls13CertificateService(ConnectionTarget settings, TlsSocket owner)
	{
		_settings = settings;
		_owner = owner;
	}

	public override TlsCertificateAcceptance ValidateServerCertificate(CertificateChain certificateChain, ServerName2 serverName)
	{
		ThrowIfDisposed();
		return new TlsCertificateValidatorProxy(null, _settings.CertificateValidator).Evaluate(_owner, _settings.ServerName, certificateChain);
	}

	public override Optional<CertificateChain> BuildChainFromCertificates(
		ByteSegment<CertificateChain> certificateChains,
		ByteSegment<SignatureScheme3> allowedCertificateSignatures,
		ByteSegment<SignatureScheme3> localAllowedCertificateSignatures)
	{
		ThrowIfDisposed();
		foreach (CertificateChain chain in certificateChains)
		{
			if (chain?.Leaf != null && chain.Leaf.HasPrivateKey() && GetAllowedSignatureAlgorithms(chain.Leaf, true).Intersect(allowedCertificateSignatures).Any())
				return chain;
		}

		return Optional<CertificateChain>.None;
	}

	public override Optional<CertificateChain> ParseCertificateList(ByteSegment<DistinguishedName> certificateAuthorities)
	{
		ThrowIfDisposed();
		CertificateChain chain = _settings.ClientCertificateHandler?.Select();
		return chain != null ? chain : Optional<CertificateChain>.None;
	}

	public override ByteSegment<DistinguishedName> GetCertificateRequestExtensions(ServerName2 serverName)
	{
		ThrowIfDisposed();
		return ByteSegment<DistinguishedName>.Empty;
	}
}
