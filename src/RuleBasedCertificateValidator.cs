/*
 * Validates a server certificate chain against a name and option flags and turns the outcome into
 * a Rebex TLS acceptance value. Evaluate skips validation when the options mean accept-all.
 * Otherwise it validates the chain and, on failure, passes the status flags to fromStatus, which
 * picks one acceptance value through a fixed order of checks.
 */
using Rebex.Security.Certificates;
using Rebex.TlsProxy.Util;


/// <summary>
/// Server certificate validation.
/// </summary>
internal sealed class RuleBasedCertificateValidator : CertificateValidatorBase {
	private readonly string? _name;
	private readonly CertValidationOptions _options;

	/// <summary>
	/// Ctor.
	/// </summary>
	public RuleBasedCertificateValidator(string? name, CertValidationOptions? options) {
		_name = name;
		// A null options value falls back to None.
		_options = options.GetValueOrDefault(CertValidationOptions.None);
	}

	/// <summary>
	/// Validates the certificate chain and converts the outcome to a TLS certificate acceptance value.
	/// </summary>
	public Rebex.Net.TlsCertificateAcceptance Evaluate(TlsSocket? socket, string? hostName, CertificateChain chain) {
		var acceptAll = CertValidationExtensions.IsAcceptAll(_options);
		if (acceptAll) return Rebex.Net.TlsCertificateAcceptance.Accept;

		// The configured name, when set, is used for name checks in place of the host name passed
		// by the TLS layer.
		var status = TaskAndStringExtensions.ValidateOrUnknown(chain, _name ?? hostName, CertValidationExtensions.ToLegacyValue(_options));
		var result = status.Ok ? Rebex.Net.TlsCertificateAcceptance.Accept : fromStatus(status.Status);
		return result;
	}

	/// <summary>
	/// Converts certificate validation status to cert ACL response.
	/// </summary>
	private static Rebex.Net.TlsCertificateAcceptance fromStatus(ValidationStatus status) {
		// Flags are tested in order and the first match wins. A status with both Revoked and
		// TimeNotValid maps to Revoked, and one with RootNotTrusted and CnNotMatch maps to
		// UnknownAuthority.
		if (status == 0) return Rebex.Net.TlsCertificateAcceptance.Accept;

		var unknownIssuer = (status & (ValidationStatus.RootNotTrusted | ValidationStatus.IncompleteChain)) != 0;
		if (unknownIssuer) return Rebex.Net.TlsCertificateAcceptance.UnknownAuthority;

		if ((status & ValidationStatus.Revoked) != 0) return Rebex.Net.TlsCertificateAcceptance.Revoked;

		if ((status & ValidationStatus.UnsupportedSignatureAlgorithm) != 0) return Rebex.Net.TlsCertificateAcceptance.UnsupportedSignatureAlgorithm;

		if ((status & ValidationStatus.SignatureNotValid) != 0) return Rebex.Net.TlsCertificateAcceptance.Bad;

		if ((status & ValidationStatus.CnNotMatch) != 0) return Rebex.Net.TlsCertificateAcceptance.CommonNameMismatch;

		if ((status & ValidationStatus.TimeNotValid) != 0) return Rebex.Net.TlsCertificateAcceptance.Expired;

		if ((status & (ValidationStatus.UnknownError | ValidationStatus.Malformed)) != 0) return Rebex.Net.TlsCertificateAcceptance.Other;

		if ((status & ValidationStatus.WrongUsage) != 0) return Rebex.Net.TlsCertificateAcceptance.Bad;

		// Uncertain revocation ranks lowest, so it is reported only when no harder failure flag is
		// set.
		var unknownRev = (status & (ValidationStatus.UnknownRev | ValidationStatus.OfflineRev)) != 0;
		if (unknownRev) return Rebex.Net.TlsCertificateAcceptance.RevocationCheckFailed;

		// Set bits that none of the checks above cover end as Other.
		return Rebex.Net.TlsCertificateAcceptance.Other;
	}
}
