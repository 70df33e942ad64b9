using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Creates a <see cref="KeyAgreement"/> over the local private key of the key share.
/// </summary>
internal class KeyFactory : IHandshakeSecretDeriverProvider
{
	private bool _disposed;

	public ISecretDeriver CreateDeriver(NamedGroup2 namedGroup, Optional<AsymmetricKeyAlgorithm> privateKey)
	{
		if (_disposed) throw new ObjectDisposedException(nameof(KeyFactory));
		if (privateKey.IsNone) throw new ArgumentException(nameof(privateKey));

		return new KeyAgreement(privateKey.GetValue(), namedGroup);
	}

	public void Dispose()
	{
		_disposed = true;
	}
}
