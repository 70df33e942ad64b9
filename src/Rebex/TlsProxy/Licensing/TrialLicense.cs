/*
 * Create builds a trial license whose expiry defaults to 30 days out, and Check runs the base
 * license checks before rejecting a license whose expiry date has passed.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Rebex.TlsProxy.Licensing
{
    /// <summary>
    /// Represents trial license.
    /// </summary>
    internal sealed class TrialLicense : LicenseData
    {
        /// <summary>
        /// Trial license expiration date.
        /// </summary>
        public DateTime ValidUntil { get; set; }

        /// <summary>
        /// Creates a new trial license.
        /// </summary>
        public static TrialLicense Create(Version version, DateTime? validUntil = default)
        {
            // With no validUntil, a license issued on March 1 expires on March 31.
            return new TrialLicense
            {
                Issued = DateTime.Now,
                Product = ProductNameTrialEdition,
                Version = version,
                ValidUntil = validUntil ?? DateTime.Today.AddDays(30)
            };
        }

        /// <inheritdoc />
        public override void Check(LicenseContext context)
        {
            // Base checks run first, so their failures are reported before expiry.
            base.Check(context);

            var validUntil = ValidUntil;
            // Only dates are compared, so the license still passes on its expiry day and fails
            // from the next day.
            var expired = validUntil.Date < DateTime.Today;

            if (expired)
                throw new ValidationException($"This license expired at {ValidUntil.ToShortDateString()}.");
        }

        /// <inheritdoc />
        protected override string CreateLicenseFileComment()
        {
            return
                $"Trial license for {ProductName} version {Version} issued at {Issued:yyyy-MM-dd}. " +
                $"This license will expire at {ValidUntil:yyyy-MM-dd}.";
        }
    }
}
