/*
 * Provides two shared bind policies, transient and permanent, which differ only in whether binding
 * uses the private key by default. Binding is passed to CertificateBinder only when CNG is
 * available on Windows and throws otherwise. Chain building and validation surround the
 * CertificateChain calls with the base class notification hooks.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

internal sealed class PermanentBindPolicy : BindPolicy
{
	private readonly bool _isPermanent;
	public static BindPolicy GetTransient() => _transient;
	public static BindPolicy GetPermanent() => _permanent;

	private PermanentBindPolicy(bool isPermanent) => _isPermanent = isPermanent;

	public override void BindCertificate(CertificateInfo certificate, AsymmetricPrivateKey privateKey, BindFlags flags)
	{
		// The permanent instance starts with usePrivateKey on, and flags can only add to it;
		// readOnly and exportable come from flags alone and stay false when flags is null.
		bool usePrivateKey = _isPermanent;
		bool readOnly = false;
		bool exportable = false;
		if (flags != null)
		{
			usePrivateKey |= flags.UsePrivateKey;
			readOnly = flags.ReadOnly;
			exportable = flags.Exportable;
		}

		if (NCryptNative.IsCngAvailable && OperatingSystem.IsWindows())
		{
			CertificateBinder.Bind(certificate, privateKey, usePrivateKey, readOnly, exportable);
			return;
		}

		throw new CryptographicException("Permanent bind is not supported on this platform.");
	}

	public override CertificateChain BuildChain(CertificateInfo certificate, IEnumerable<CertificateInfo> extraCertificates)
	{
		if (certificate == null) throw new ArgumentNullException(nameof(certificate));

		// A source built from extra certificates is owned here and disposed in finally; without
		// extras the certificate's own source is used and is not disposed by this method.
		CertificateSource source = extraCertificates != null ? new CertificateSource(extraCertificates) : null;
		try
		{
			return BuildChain(certificate, source ?? certificate.CreateSource());
		}
		finally
		{
			if (source != null)
				source.Dispose();
		}
	}

	internal override CertificateChain BuildChain(CertificateInfo certificate, CertificateSource source)
	{
		if (certificate == null) throw new ArgumentNullException(nameof(certificate));

		OnBuildingChain(certificate);

		CertificateChain chain = CertificateChain.Build(certificate, source, CertificateChain.GetDefaultEngineMode());
		// When fallback is enabled and no root was found, a machine-mode chain is tried and kept
		// only if longer; for example, 1 versus 3 certificates picks the alternative.
		if (ArgumentValidator.IsFallbackEnabled && chain.RootCertificate == null)
		{
			CertificateChain alternative = CertificateChain.Build(certificate, source, ChainEngineMode.Machine);
			if (alternative.Count > chain.Count)
				chain = alternative;
		}

		OnChainBuilt(certificate, chain);
		return chain;
	}

	public override CertificateValidationResult ApplyPolicy(CertificateChain chain, PolicyEntry policy)
	{
		if (chain == null) throw new ArgumentNullException(nameof(chain));

		OnValidatingChain(chain);

		ExtensionFlags flags = policy != null ? policy.TrustLevel : default(ExtensionFlags);
		CertificateValidationResult result = chain.Validate(null, flags, CertificateChain.GetDefaultEngineMode());

		OnChainValidated(chain, result);
		return result;
	}

	private static readonly BindPolicy _transient = new PermanentBindPolicy(false);
	private static readonly BindPolicy _permanent = new PermanentBindPolicy(true);
}
