namespace Rebex.TlsProxy.Licensing
{
	/// <summary>
	/// Common license fields only; read first to learn the edition before the license is parsed
	/// as its concrete type.
	/// </summary>
	internal sealed class LicenseDataMinimal : LicenseData
	{
		/// <summary>
		/// Creates license output from the common fields.
		/// </summary>
		/// <returns>License file comment.</returns>
		protected override string CreateLicenseFileComment()
		{
			return $"License for {Product} version {Version} issued at {Issued:yyyy-MM-dd}.";
		}
	}
}
