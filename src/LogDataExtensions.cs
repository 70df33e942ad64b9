using Rebex.Net;

/// <summary>
/// Texts that describe a handshake failure for the log.
/// </summary>
internal static class LogDataExtensions
{
	/// <summary>
	/// Describes a refused certificate: whose it is, its subject, the server name it was checked
	/// for and the result of the check.
	/// </summary>
	public static string ToLogData(this TlsCertificateAcceptance acceptance, string party, CertificateChain chain, string serverName)
	{
		string subject = chain?.LeafCertificate != null ? chain.LeafCertificate.GetSubjectName().ToString() : "(none)";
		return StringFormatter.Format(
			"The {0} certificate '{1}' was not accepted for '{2}': {3}.",
			party, subject, string.IsNullOrEmpty(serverName) ? "(no server name)" : serverName, acceptance);
	}
}
