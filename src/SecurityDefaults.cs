using Rebex.Net;

/// <summary>
/// The TLS settings the proxy applies to each of its sockets.
/// </summary>
internal static class SecurityDefaults
{
	private const TlsVersion LegacyVersions = TlsVersion.SSL30 | TlsVersion.TLS10 | TlsVersion.TLS11;

	public static void ApplyVersion(ConnectionTarget settings, TlsVersion versions)
	{
		settings.AllowedVersions = versions;
		// SSL 3.0 is only ever used when the tunnel names it explicitly.
		settings.AllowDeprecatedVersions = (versions & TlsVersion.SSL30) != 0;
	}

	/// <summary>
	/// The secure suites; when a version older than TLS 1.2 is allowed, which has no AEAD suites, the
	/// common CBC suites are added.
	/// </summary>
	public static void ApplyCipherSuites(ConnectionTarget settings)
	{
		TlsCipherSuite suites = TlsCipherSuite.Secure;
		if ((settings.AllowedVersions & LegacyVersions) != 0)
			suites |= TlsCipherSuite.Common;
		settings.AllowedSuites = suites;
	}

	/// <summary>
	/// A tunnel without a configured size keeps the engine's default.
	/// </summary>
	public static void ApplyDhKeySize(ConnectionTarget settings, int? dhKeySize)
	{
		if (dhKeySize.HasValue)
			settings.DhKeySize = dhKeySize.Value;
	}

	public static void ApplyCurves(ConnectionTarget settings)
	{
		settings.AllowedCurves = ConnectionTarget.DefaultCurves;
	}
}
