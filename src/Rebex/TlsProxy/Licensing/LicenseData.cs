namespace Rebex.TlsProxy.Licensing
{
	using System;
	using System.ComponentModel.DataAnnotations;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;

	/// <summary>
	/// License data.
	/// </summary>
	internal abstract class LicenseData
	{
		/// <summary>
		/// Gets or sets issue date.
		/// </summary>
		public DateTime Issued { get; set; }

		/// <summary>
		/// Gets or sets product name.
		/// </summary>
		public string Product { get; set; }

		/// <summary>
		/// Gets or sets product version.
		/// </summary>
		public Version Version { get; set; }

		/// <summary>
		/// Name of product.
		/// </summary>
		public const string ProductName = "Rebex TLS Proxy";

		/// <summary>
		/// Name of free edition.
		/// </summary>
		public const string ProductNameFreeEdition = ProductName + " Free Edition";

		/// <summary>
		/// Name of PRO edition.
		/// </summary>
		public const string ProductNameProEdition = ProductName + " Pro Edition";

		/// <summary>
		/// Name of trial edition.
		/// </summary>
		public const string ProductNameTrialEdition = ProductName + " Trial Edition";

		/// <summary>
		/// Product name list.
		/// </summary>
		private static readonly string[] AllowedProductNames = { ProductNameFreeEdition, ProductNameProEdition, ProductNameTrialEdition };

		/// <summary>
		/// Creates a license output.
		/// </summary>
		/// <returns>License file comment.</returns>
		protected abstract string CreateLicenseFileComment();

		/// <summary>
		/// Gets or sets license override.
		/// </summary>
		public static string LicenseOverride { get; set; }

		public static void CheckLicense(string[] probingLocations, LicenseContext context)
		{
			// Load throws when nothing is found, so the null check below only guards against a
			// null result from parsing.
			LicenseData licenseData = Load(probingLocations);
			if (licenseData == null)
				throw new InvalidOperationException();

			licenseData.Check(context);
		}

		/// <summary>
		/// Loads license from the override or from the first existing probing location.
		/// </summary>
		/// <returns>Parsed license.</returns>
		public static LicenseData Load(string[] licenseProbingPaths)
		{
			// A non-null override always wins, even when it is empty or invalid; the probing paths
			// are then never read, and a parse failure propagates instead of falling back to
			// files.
			if (LicenseOverride != null)
			{
				return Parse(LicenseOverride);
			}

			// Paths are tried in array order and the first existing file is used. A file that
			// exists but fails to parse throws, and later paths are not tried.
			foreach (string path in licenseProbingPaths)
			{
				if (File.Exists(path))
				{
					try
					{
						string serializedLicense = File.ReadAllText(path);
						return Parse(serializedLicense);
					}
					catch (FileNotFoundException) { }
				}
			}

			// Reached when no path exists, including an empty array. Load therefore never returns
			// null on this route.
			throw new FileNotFoundException("License file not found in any probing location.");
		}

		/// <summary>
		/// Parse serialized license.
		/// </summary>
		/// <param name="serializedLicense">Serialized license.</param>
		/// <returns>Parsed license.</returns>
		public static LicenseData Parse(string serializedLicense)
		{
			byte[] key;

			// The verification key is embedded in this assembly; a missing resource fails every
			// parse before any license text is looked at.
			using (System.IO.Stream masterKeyStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Rebex.TlsProxy.Licensing.masterkey.pub"))
			{
				if (masterKeyStream == null)
					throw new InvalidOperationException("Master key not found.");
				using (StreamReader sr = new StreamReader(masterKeyStream))
				{
					string value = sr.ReadToEnd();
					key = System.Text.Encoding.ASCII.GetBytes(value);
				}
				return Parse(serializedLicense, key);
			}
		}

		/// <summary>
		/// Parse serialized license using public key.
		/// </summary>
		/// <param name="serializedLicense">Serialized license.</param>
		/// <param name="key">Public key.</param>
		/// <returns>Parsed license.</returns>
		public static LicenseData Parse(string serializedLicense, byte[] key)
		{
			LicenseValidator validator = LicenseValidator.FromKeyBytes(new[] { key });
			try
			{
				// First pass reads only the common fields to learn the edition; the license is
				// then parsed again as the matching concrete type, so edition-specific fields are
				// filled in.
				LicenseData license = validator.ParseLicense<LicenseDataMinimal>(serializedLicense);
				string product = license.Product;

				if (product == ProductNameFreeEdition)
				{
					license = validator.ParseLicense<FreeLicense>(serializedLicense);
				}
				else if (product == ProductNameProEdition)
				{
					ProLicense proLicense = validator.ParseLicense<ProLicense>(serializedLicense);
					// An unset end of support defaults to one year after issue, e.g. issued
					// 2023-03-10 gives 2024-03-10.
					if (proLicense.EndOfSupport == default(DateTime))
					{
						proLicense.EndOfSupport = proLicense.Issued.AddYears(1);
					}
					license = proLicense;
				}
				else if (product == ProductNameTrialEdition)
				{
					license = validator.ParseLicense<TrialLicense>(serializedLicense);
				}
				else if (product == null)
				{
					throw new InvalidOperationException("Invalid license (ERR0304).");
				}
				else
				{
					throw new InvalidOperationException("This is a license for " + license.Product + ", which is not valid for this product.");
				}

				// Every error raised in this block, including the edition messages above, is
				// wrapped as ERR0301 by the catch below; the specific text survives only as the
				// inner exception.
				if (license.Issued == default(DateTime))
					throw new InvalidOperationException("Invalid license (ERR0302).");

				// Allows up to one day of clock skew for a license issued in the future; anything
				// later is rejected.
				if (license.Issued >= DateTime.Now.AddDays(1))
					throw new InvalidOperationException("Invalid license (ERR0303).");
				return license;
			}
			catch (Exception ex)
			{
				throw new InvalidOperationException("Invalid license (ERR0301).", ex);
			}
		}

		/// <summary>
		/// Try to parse serialized license.
		/// </summary>
		/// <param name="serializedLicense">Serialized license.</param>
		/// <param name="license">Parsed license or if failed then null.</param>
		/// <returns>True if license is valid.</returns>
		public static bool TryParse(string serializedLicense, out LicenseData license)
		{
			try
			{
				license = Parse(serializedLicense);
				return true;
			}
			catch
			{
				license = null;
				return false;
			}
		}

		/// <summary>
		/// Checks if license is applicable on current product and version.
		/// </summary>
		/// <param name="context">Application version and license check timestamp.</param>
		public virtual void Check(LicenseContext context)
		{
			// A missing product name fails here as well, because null is not in the allowed list.
			if (!AllowedProductNames.Contains(Product))
				throw new ValidationException("The license is not applicable for this product.");

			if (Version == null)
				throw new ValidationException("This license does not contain product version.");

			// The license version is a ceiling: any application version above it is refused, while
			// equal or lower versions pass.
			if (Version < context.AppVersion)
				throw new ValidationException("This license is no longer valid for this version of the product.");

			// Unlike parsing, this compares against today's date rather than the current time, so
			// the one-day allowance is measured from midnight.
			if (Issued > DateTime.Today.AddDays(1))
				throw new ValidationException("This license is not valid.");
		}

		/// <summary>
		/// Issue parsed license.
		/// </summary>
		/// <param name="key">Private key.</param>
		/// <returns>Serialized result.</returns>
		public string Issue(byte[] key)
		{
			var output = Issue(key, (issuer, comment) => issuer.ToLicenseString(this, new[] { comment }));
			return output;
		}

		/// <summary>
		/// Issue parsed license.
		/// </summary>
		/// <param name="masterKeyLocation">Master key file location.</param>
		/// <returns>Serialized result.</returns>
		public string Issue(string masterKeyLocation)
		{
			var output = Issue(masterKeyLocation, (issuer, comment) => issuer.ToLicenseString(this, new[] { comment }));
			return output;
		}

		/// <summary>
		/// Issue parsed license.
		/// </summary>
		/// <param name="masterKeyLocation">Master key file location.</param>
		/// <param name="output">Output stream.</param>
		public void Issue(string masterKeyLocation, Stream output)
		{
			// Writing goes straight to the stream, so there is no string result; null is returned
			// only to satisfy the generic signature.
			Issue<string>(masterKeyLocation, (issuer, comment) =>
			{
				issuer.WriteLicenseTo(this, output, new[] { comment });
				return null;
			});
		}

		/// <summary>
		/// Issue user-provided license storage object.
		/// </summary>
		/// <typeparam name="T">Type of result.</typeparam>
		/// <param name="key">Private key.</param>
		/// <param name="creatorFunc">Function used to issue user-provided license storage type.</param>
		/// <returns>User-provided license storage object.</returns>
		private T Issue<T>(byte[] key, Func<LicenseSigner, string, T> creatorFunc)
		{
			var issuer = new LicenseSigner(key, null);
			var output = Issue(issuer, creatorFunc);
			return output;
		}

		/// <summary>
		/// Issue user-provided license storage object.
		/// </summary>
		/// <typeparam name="T">Type of result.</typeparam>
		/// <param name="masterKeyLocation">Private key.</param>
		/// <param name="creatorFunc">Function used to issue user-provided license storage type.</param>
		/// <returns>User-provided license storage object.</returns>
		private T Issue<T>(string masterKeyLocation, Func<LicenseSigner, string, T> creatorFunc)
		{
			var issuer = new LicenseSigner(masterKeyLocation, null);
			var output = Issue(issuer, creatorFunc);
			return output;
		}

		/// <summary>
		/// Issue user-provided license storage object.
		/// </summary>
		/// <typeparam name="T">Type of result.</typeparam>
		/// <param name="issuer">Issuer.</param>
		/// <param name="creatorFunc">Function used to issue user-provided license storage type.</param>
		/// <returns>User-provided license storage object.</returns>
		private T Issue<T>(LicenseSigner issuer, Func<LicenseSigner, string, T> creatorFunc)
		{
			// These checks run before anything is signed, so an incomplete license never produces
			// output.
			if (Version == null)
				throw new InvalidOperationException("No version specified.");

			if (!AllowedProductNames.Contains(Product))
				throw new InvalidOperationException("Invalid product name or product name missing: " + Product);

			if (Issued == default(DateTime))
				throw new InvalidOperationException("Issued field is not set.");

			// The summary is built from the current field values and written beside the signed
			// data, so it matches what is signed at the moment of issue.
			string comment = CreateLicenseFileComment();
			T output = creatorFunc(issuer, comment);

			return output;
		}
		/// <summary>
		/// Returns string representation of license.
		/// </summary>
		/// <returns>Licence overview.</returns>
		public override string ToString()
		{
			return CreateLicenseFileComment();
		}
	}
}
