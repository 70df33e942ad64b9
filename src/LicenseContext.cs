using System;

/// <summary>
/// Application context check license.
/// </summary>
internal class LicenseContext
{
	/// <summary>
	/// Gets license check date.
	/// </summary>
	public DateTime Date { get; }

	/// <summary>
	/// Gets license product version.
	/// </summary>
	public Version AppVersion { get; }

	/// <summary>
	/// Initializes a new instance of the <see cref="LicenseContext"/> class. 
	/// </summary>
	/// <param name="licenseCheckDate">Date license was checked to be valid.</param>
	/// <param name="licenseProductVersion">Product version which was checked to be licensed.</param>
	public LicenseContext(DateTime licenseCheckDate, Version licenseProductVersion)
	{
		// Neither value is validated here; a null version would reach the comparison in the
		// license check unchecked.
		Date = licenseCheckDate;
		AppVersion = licenseProductVersion;
	}
}
