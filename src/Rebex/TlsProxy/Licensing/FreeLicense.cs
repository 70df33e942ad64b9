namespace Rebex.TlsProxy.Licensing
{
	using System;

	/// <summary>
	/// Free edition license: only the common fields, no expiry and no licensee.
	/// </summary>
	internal sealed class FreeLicense : LicenseData
	{
		/// <summary>
		/// Creates a new free license.
		/// </summary>
		/// <param name="version">Product version.</param>
		/// <returns>Free license.</returns>
		public static FreeLicense Create(Version version)
		{
			return new FreeLicense
			{
				Issued = DateTime.Now,
				Product = ProductNameFreeEdition,
				Version = version
			};
		}

		/// <summary>
		/// Creates Free edition license output.
		/// </summary>
		/// <returns>License file comment.</returns>
		protected override string CreateLicenseFileComment()
		{
			return $"Free license for {ProductName} version {Version} issued at {Issued:yyyy-MM-dd}.";
		}
	}
}
