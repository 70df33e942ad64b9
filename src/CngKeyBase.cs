using System;
using System.Security.Cryptography;

/// <summary>
/// Base of keys held by a CNG key storage provider; the provider info comes from the factory
/// given, so it is read when asked for.
/// </summary>
internal abstract class CngKeyBase : AsymmetricKeyBase
{
	private readonly Func<CspParameters> _parametersFactory;

	protected CngKeyBase(Func<CspParameters> parametersFactory)
	{
		_parametersFactory = parametersFactory;
	}

	public override CspParameters GetProviderInfo()
	{
		ThrowIfDisposed();
		return _parametersFactory?.Invoke();
	}
}
