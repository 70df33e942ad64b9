namespace Rebex.TlsProxy.Licensing
{
	using System;
	using System.ComponentModel.DataAnnotations;

	/// <summary>
	/// Pro edition license: adds the licensee, the number of machines and the date until which free
	/// upgrades are allowed.
	/// </summary>
	internal sealed class ProLicense : LicenseData
	{
		/// <summary>
		/// Gets or sets company name.
		/// </summary>
		public string CompanyName { get; set; }

		/// <summary>
		/// Gets or sets e-mail.
		/// </summary>
		public string Email { get; set; }

		/// <summary>
		/// Gets or sets date until free upgrades are allowed.
		/// </summary>
		public DateTime EndOfSupport
		{
			get => _endOfSupport;
			// Only the date part is kept, so support lasts through the whole end day as long as it
			// is compared with a date-only value.
			set => _endOfSupport = value.Date;
		}

		/// <summary>
		/// Gets or sets number of machines allowed to run this product on.
		/// </summary>
		public int MachineCount { get; set; }

		private DateTime _endOfSupport;

		/// <summary>
		/// Creates pro inserted license.
		/// </summary>
		/// <param name="version">Product version.</param>
		/// <param name="companyName">Company name.</param>
		/// <param name="email">Email.</param>
		/// <param name="endOfSupport">Free upgrades until.</param>
		/// <param name="machineCount">Number of machines this license is eligible for.</param>
		/// <returns>Pro license.</returns>
		public static LicenseData Create(Version version, string companyName, string email, int machineCount, DateTime endOfSupport)
		{
			// At least one machine is required; zero and negative counts are rejected before
			// anything else is set.
			if (machineCount <= 0)
				throw new ArgumentOutOfRangeException(nameof(machineCount));

			// The issue date is the current local time, so it passes the one-day future check when
			// the license is parsed back.
			var license = new ProLicense
			{
				CompanyName = companyName ?? throw new ArgumentNullException(nameof(companyName)),
				Email = email ?? throw new ArgumentNullException(nameof(email)),
				Issued = DateTime.Now,
				Product = ProductNameProEdition,
				EndOfSupport = endOfSupport,
				Version = version,
				MachineCount = machineCount
			};

			return license;
		}

		/// <summary>
		/// Checks if license is applicable on current application and version.
		/// </summary>
		/// <param name="context">Application version and license check timestamp.</param>
		public override void Check(LicenseContext context)
		{
			base.Check(context);

			if (EndOfSupport == default(DateTime))
				throw new ValidationException("End of support field is missing");

			// Compared against the check date in the context, not the clock, so the caller decides
			// which moment counts. A check date on the end day itself is still accepted.
			if (context.Date > EndOfSupport)
				throw new ValidationException("The license is not applicable for this application version.");
		}

		/// <summary>
		/// Creates Pro edition license copyright output.
		/// </summary>
		/// <returns>Copyright output.</returns>
		protected override string CreateLicenseFileComment()
		{
			return $"License for {ProductName} version {Version} issued for {CompanyName} ({Email}) " +
				$"at {Issued:yyyy-MM-dd}. The owner of this license is eligible for free upgrades until {EndOfSupport:yyyy-MM-dd}. " +
				$"This license is applicable for {MachineCount} machine(s).";
		}
	}
}
