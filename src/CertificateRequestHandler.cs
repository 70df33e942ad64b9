/// <summary>
/// Gives the certificate chain a TLS client presents when the server asks for one.
/// </summary>
internal sealed class CertificateRequestHandler
{
	private readonly CertificateChain _chain;

	private CertificateRequestHandler(CertificateChain chain)
	{
		_chain = chain;
	}

	/// <summary>
	/// A handler that always presents the given chain.
	/// </summary>
	public static CertificateRequestHandler FromChain(CertificateChain chain) => new CertificateRequestHandler(chain);

	/// <summary>
	/// The chain to send; null sends an empty Certificate message.
	/// </summary>
	public CertificateChain Select() => _chain;
}
