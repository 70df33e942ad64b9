/// <summary>
/// Which certificates of the chain are sent.
/// </summary>
internal enum CertificateChainMode
{
	ExcludeRoot = 0,
	LeafOnly = 1,
	AllCertificates = 2,
	RequireRoot = 3,

	WithoutRoot = ExcludeRoot,
	CurrentChain = AllCertificates,
	WithRoot = RequireRoot,
}
