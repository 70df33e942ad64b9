using Rebex.Net;

internal static class TlsVersionExtensions
{
	/// <summary>
	/// True when the settings allow the version (any of the versions, for a mask).
	/// </summary>
	public static bool HasVersion(ConnectionTarget settings, TlsVersion version)
	{
		return (settings.AllowedVersions & version) != 0;
	}
}
