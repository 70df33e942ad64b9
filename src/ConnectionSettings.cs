/// <summary>
/// Groups a certificate chain, optional version set and distinguished-name array as settable
/// properties.
/// </summary>
internal class ConnectionSettings
{
	public CertificateChain Callbacks { get; set; }

	internal TlsVersionSet? Protocol { get; set; }
	internal DistinguishedName[] Extensions { get; set; }

}
