namespace Rebex.TlsProxy.Config
{
	using System;
	using System.IO;
	using System.Net;
	using System.Linq;
	using FluentValidation;

	/// <summary>
	/// TlsProxyConfigurationValidator validator
	/// </summary>
	internal class TlsProxyConfigurationValidator : AbstractValidator<TlsProxyConfiguration>
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="T:TlsProxyConfigurationValidator"/> class.
		/// </summary>
		public TlsProxyConfigurationValidator()
		{
			RuleFor(x => x.IPFilter).NotNull();
			RuleFor(x => x.IPFilter.Allow).NotNull();
			RuleFor(x => x.IPFilter.Deny).NotNull();

			RuleFor(x => x.Logging).NotNull();

			RuleFor(x => x.Logging.Access).NotNull();
			RuleFor(x => x.Logging.Global).NotNull();

			RuleFor(x => x.Tunnels).NotNull();
			RuleForEach(x => x.Tunnels).NotNull();

			RuleFor(x => x.Logging).Must(l =>
			{
				var section = nameof(TlsProxyConfiguration.Logging);
				var location = "location";

				// An empty or null location skips the path check, so only supplied locations are
				// checked for invalid characters.
				if (!string.IsNullOrEmpty(l.Access.LocationValue) && l.Access.LocationValue.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
					AppConstants.Fail($"'{section}.{nameof(l.Access)}.{location}' contains invalid characters for path.");


				if (!string.IsNullOrEmpty(l.Global.LocationValue) && l.Global.LocationValue.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
					AppConstants.Fail($"'{section}.{nameof(l.Global)}.{location}' contains invalid characters for path.");


				// Always true. Problems are reported through AppConstants.Fail rather than through
				// this rule's result.
				return true;
			});
		}

		/// <summary>
		/// Validates specified <paramref name="t"/>.
		/// Note that this is needed as depending on whether we use CLI switches or config file, we are using different tunnels.
		/// </summary>
		/// <param name="t">The tunnel to validate.</param>
		/// <param name="n">Mapper for property names</param>
		public static void Validate(TlsProxyConfiguration.Tunnel t, OptionNameMapper n)
		{
			if (t.In == null)
				AppConstants.Fail($"'{n.GetOptionName(nameof(t.In))}' section must be specified");

			if (t.Out == null)
				AppConstants.Fail($"'{n.GetOptionName(nameof(t.Out))}' section must be specified");

			// Inbound can never be SMTPE
			if (t.In.Protocol == Protocol.SMTPE)
				AppConstants.Fail($"'{TlsFormatHelpers.ProtocolToString(t.In.Protocol)}' is not valid for inbound '{nameof(t.In.Protocol)}'");

			// Outbound = SMTPE is valid only with Inbound = Plain or TLS
			if (t.Out.Protocol == Protocol.SMTPE && t.In.Protocol != Protocol.Plain && t.In.Protocol != Protocol.TLS)
				AppConstants.Fail($"'{TlsFormatHelpers.ProtocolToString(t.Out.Protocol)}' outbound protocol must be paired with either '{TlsFormatHelpers.ProtocolToString(Protocol.Plain)}' or '{TlsFormatHelpers.ProtocolToString(Protocol.TLS)}' inbound protocol");

			// The inline certificate and the certificate file are mutually exclusive. If both are
			// given, the tunnel is rejected.
			if (!string.IsNullOrEmpty(t.Certificate) && !string.IsNullOrEmpty(t.CertificatePath))
				AppConstants.Fail($"Only one of '{n.GetOptionName(nameof(t.Certificate))}' or '{n.GetOptionName(nameof(t.CertificatePath))}' can be specified");

			// A key file is only meaningful alongside a certificate file. Giving it with the
			// inline 'Certificate' alone is rejected.
			if (!string.IsNullOrEmpty(t.CertificateKeyPath) && string.IsNullOrEmpty(t.CertificatePath))
				AppConstants.Fail($"When using '{n.GetOptionName(nameof(t.CertificateKeyPath))}' the '{n.GetOptionName(nameof(t.CertificatePath))}' must be also specified");

			// A certificate is required only when the inbound protocol is a TLS protocol. Plain
			// inbound tunnels may omit it.
			if (IsCertificateMissing(t))
				AppConstants.Fail($"'{n.GetOptionName(nameof(t.Certificate))}' must be specified if using '{TlsFormatHelpers.ProtocolToString(t.In.Protocol)}' for inbound connection");

			if (!string.IsNullOrEmpty(t.CertificatePath) && t.CertificatePath.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
				AppConstants.Fail($"'{n.GetOptionName(nameof(t.CertificatePath))}' contains invalid characters for a path");

			ValidateGreaterThan(t.IdleTimeout, 0, n.GetOptionName(nameof(t.IdleTimeout)));
			ValidateGreaterThan(t.ConnectTimeout, 0, n.GetOptionName(nameof(t.ConnectTimeout)));
			ValidateGreaterThan(t.NegotiateTimeout, 0, n.GetOptionName(nameof(t.NegotiateTimeout)));
			ValidateDHKeySize(t, n);

			ValidateServerNames(t, n);

			// The same endpoint check runs on both sides, but the address rules differ: inbound
			// may be empty, outbound must be set.
			Validate(t.In, true);
			Validate(t.Out, false);
		}
		
		/// <summary>
		/// Determines whether there is missing certificate.
		/// </summary>
		/// <param name="t">The tunnel to check for certificate existence.</param>
		/// <returns>
		///   <c>true</c> if certificate is missing
		/// </returns>
		public static bool IsCertificateMissing(TlsProxyConfiguration.Tunnel t)
		{
			return TlsFormatHelpers.IsTlsProtocol(t.In.Protocol) &&
				   string.IsNullOrEmpty(t.Certificate) &&
				   string.IsNullOrEmpty(t.CertificatePath);
		}

		/// <summary>
		/// Validate the inbound server name
		/// </summary>
		/// <param name="t">The tunnel.</param>
		/// <param name="n">OptionNameMapper mapper.</param>
		private static void ValidateServerNames(TlsProxyConfiguration.Tunnel t, OptionNameMapper n)
		{
			if (string.IsNullOrEmpty(t.ServerNames))
				return;

			// Server names are accepted only when the inbound protocol is one that IsTlsProtocol
			// reports as TLS. Those are the protocols where a certificate is presented.
			var useCertificate = TlsFormatHelpers.IsTlsProtocol(t.In.Protocol);
			if (!useCertificate)
				AppConstants.Fail($"'{n.GetOptionName(nameof(t.ServerNames))}' can be used only when using {TlsFormatHelpers.JoinSniProtocolNames(" or ")} for inbound protocols");

			// just a wildcard asterisk
			if (string.Equals(t.ServerNames.Trim(), "*", StringComparison.Ordinal))
				return;

			// if the user used asterisk but not alone then that is not supported as that case mean 'wildcard'
			if (t.ServerNames.IndexOf('*') >= 0)
				AppConstants.Fail($"Invalid '{n.GetOptionName(nameof(t.ServerNames))}' - names with asterisk '*' are not supported. The asterisk '*' must be used separately only, in such case it means 'default fallback'");

			// Commas and blanks alone are not a valid list. For example, ",," or " , " becomes
			// empty after replacing commas and trimming, so it is rejected, while "a.com, b.com"
			// passes.
			if (t.ServerNames.Replace(',', ' ').Trim().Length != 0)
				return;

			AppConstants.Fail($"Invalid '{n.GetOptionName(nameof(t.ServerNames))}' value");
		}

		/// <summary>
		/// Validates the greater than.
		/// </summary>
		/// <param name="actual">The actual.</param>
		/// <param name="expected">The expected.</param>
		/// <param name="name">The name.</param>
		private static void ValidateGreaterThan(int actual, int expected, string name)
		{
			// Every caller passes 0, so the fixed "greater than 0" text matches the limit. A
			// timeout of 0 or below fails.
			if (actual <= expected)
				AppConstants.Fail($"'{name}' must be greater than 0");
		}

		/// <summary>
		/// Validates the greater than.
		/// </summary>
		/// <param name="actual">The actual.</param>
		/// <param name="expected">The expected.</param>
		/// <param name="name">The name.</param>
		private static void ValidateGreaterThan(int? actual, int expected, string name)
		{
			// An unset optional value is skipped rather than rejected. Only a value that is
			// present must be positive.
			if (!actual.HasValue)
				return;

			ValidateGreaterThan(actual.Value, expected, name);
		}

		/// <summary>
		/// Validates the DH key size.
		/// </summary>
		/// <param name="t">The t.</param>
		/// <param name="n">The OptionNameMapper mapper</param>
		private static void ValidateDHKeySize(TlsProxyConfiguration.Tunnel t, OptionNameMapper n)
		{
			// If no DH key size is set, the check is skipped and any allowed size may be used.
			if (!t.DHKeySize.HasValue)
				return;

			var allowedValues = new[] { 1024, 2048, 3072, 4096, 6144, 8192 };
			// Only these exact bit sizes are allowed. For example, 2000 or 512 fails, while 2048
			// passes.
			if (!allowedValues.Any(size => size == t.DHKeySize))
			{
				AppConstants.Fail($"'{n.GetOptionName(nameof(t.DHKeySize))}' must be either empty or one of: " +
				                  string.Join(",", allowedValues));
			}
		}

		/// <summary>
		/// Validates the specified endpoint.
		/// </summary>
		/// <param name="ep">The endpoint to validate.</param>
		/// <param name="isInbound">if set to <c>true</c> the <paramref name="ep"/> is inbound.</param>
		private static void Validate(TlsProxyConfiguration.Endpoint ep, bool isInbound)
		{
			string prefix = isInbound ? "Inbound" : "Outbound";

			if (isInbound)
			{ 
				// An empty inbound address is accepted. "localhost" is matched case-insensitively.
				// Any other value must parse as an IPv4 or IPv6 literal, so host names such as
				// "example.com" are rejected.
				if (!string.IsNullOrEmpty(ep.Address) && !string.Equals(ep.Address, "localhost", StringComparison.OrdinalIgnoreCase))
				{
					if (!IPAddress.TryParse(ep.Address, out _))
						AppConstants.Fail($"Inbound 'Address' must be either empty or 'localhost' or valid IP address");
				}
			}
			else
			{
				// Outbound uses IsNullOrWhiteSpace, so an all-blank address like "  " is rejected
				// here. Inbound only checks for null or empty.
				if (string.IsNullOrWhiteSpace(ep.Address))
					AppConstants.Fail($"Outbound 'Address' must be specified");
			}

			if (!ep.PortValue.HasValue)
				AppConstants.Fail($"{prefix} 'Port' must be specified");

			// The accepted range is 1 to 65535 inclusive. Port 0 and anything above 65535 are
			// rejected.
			if (ep.Port < 1 || ep.Port > 65535)
				AppConstants.Fail($"{prefix} 'Port' must be a number between 1 and 65535");
		}

	}
}
