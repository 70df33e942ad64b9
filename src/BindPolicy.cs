using System.Collections.Generic;

/// <summary>
/// How certificates are bound to private keys, how their chains are built and how chains are
/// validated.
/// </summary>
internal abstract class BindPolicy
{
	public abstract void BindCertificate(CertificateInfo certificate, AsymmetricPrivateKey privateKey, BindFlags flags);

	public abstract CertificateChain BuildChain(CertificateInfo certificate, IEnumerable<CertificateInfo> extraCertificates);

	internal abstract CertificateChain BuildChain(CertificateInfo certificate, CertificateSource source);

	public abstract CertificateValidationResult ApplyPolicy(CertificateChain chain, PolicyEntry policy);

	protected virtual void OnBuildingChain(CertificateInfo certificate)
	{
	}

	protected virtual void OnChainBuilt(CertificateInfo certificate, CertificateChain chain)
	{
	}

	protected virtual void OnValidatingChain(CertificateChain chain)
	{
	}

	protected virtual void OnChainValidated(CertificateChain chain, CertificateValidationResult result)
	{
	}
}

/// <summary>
/// Base of the certificate validators that decide whether a peer's certificate chain is accepted.
/// </summary>
public abstract class CertificateValidatorBase
{
}

/// <summary>
/// What to validate: a chain, optionally for a server name, with validation options.
/// </summary>
public class ValidationRequest
{
	public ValidationRequest(CertificateChain chain, string serverName, ExtensionFlags options)
	{
		Chain = chain;
		ServerName = serverName;
		Options = options;
	}

	public CertificateChain Chain { get; private set; }

	public string ServerName { get; private set; }

	public ExtensionFlags Options { get; private set; }
}

/// <summary>
/// A private key kept in a key store under a name.
/// </summary>
public class PrivateKeyEntry
{
	public PrivateKeyEntry(string name, AsymmetricPrivateKey key)
	{
		Name = name;
		Key = key;
	}

	public string Name { get; private set; }

	public AsymmetricPrivateKey Key { get; private set; }
}
