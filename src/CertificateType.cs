/// <summary>
/// Certificate type of a TLS 1.3 CertificateEntry (RFC 8446, 4.4.2; RFC 7250).
/// </summary>
internal enum CertificateType : byte
{
	X509 = 0,
	OpenPGP = 1,
	RawPublicKey = 2,

	yxm = RawPublicKey,
}
