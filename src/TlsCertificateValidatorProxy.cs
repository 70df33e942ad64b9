using Rebex.Net;

/// <summary>
/// Wraps the validator configured on a client socket so it is asked with the socket and the server
/// name the socket connected to.
/// </summary>
internal sealed class TlsCertificateValidatorProxy : CertificateValidatorBase
{
	private readonly TlsClientSocket _socket;
	private readonly CertificateValidatorBase _inner;

	public TlsCertificateValidatorProxy(TlsClientSocket socket, CertificateValidatorBase inner)
	{
		_socket = socket;
		_inner = inner;
	}

	/// <summary>
	/// Without a configured validator the chain must validate for the server name.
	/// </summary>
	public TlsCertificateAcceptance Evaluate(TlsSocket socket, string hostName, CertificateChain chain)
	{
		socket = socket ?? _socket;
		if (_inner is CertificateRules rules)
			return rules.Evaluate(socket, hostName, chain);
		if (_inner is RuleBasedCertificateValidator ruleBased)
			return ruleBased.Evaluate(socket, hostName, chain);
		if (_inner is TlsCertificateValidatorProxy proxy)
			return proxy.Evaluate(socket, hostName, chain);

		return new RuleBasedCertificateValidator(null, null).Evaluate(socket, hostName, chain);
	}
}
