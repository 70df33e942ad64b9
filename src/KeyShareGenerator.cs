using System;

using Rebex.Net.Tls13;

using Rebex.Security.Cryptography;


/// <summary>
/// A generator of the key shares.
/// </summary>
internal class KeyShareGenerator : KeyPairGenerator, IDisposable
{
	private bool _disposed;
	public KeyShareGenerator() => _disposed = false;

	/// <summary>
	/// Generates the key.
	/// </summary>
	/// <param name="group">The group.</param>
	/// <returns>
	/// The instance of <see cref="EphemeralKey"/>.
	/// </returns>
	public EphemeralKey GenerateKey(NamedGroup2 group)
	{
		EnsureNotDisposed();

		var info = NamedGroupExtensions.ToAsymmetricKeyAlgorithmInfo(group);
		var asmKey = new AsymmetricKeyAlgorithm();
		var asmAlgId = info.AsymmetricKeyAlgorithmId;
		byte[] publicKey;

		// Groups recognised by KeyGroupUtils that carry a key size import fixed group parameters;
		// every other group must name an elliptic curve.
		if (KeyGroupUtils.bcm(group) && info.HasKeySize)
		{
			var keyParams = KeyGroupUtils.bcn(group);
			asmKey.ImportKey(keyParams);
			publicKey = asmKey.GetRawPublicKey();
			// The raw public key can come out shorter than the group size, so it is resized to
			// that length and every share in a group has one width.
			var size = keyParams.blt.Length;
			if (publicKey.Length < size) publicKey = ByteArrayHelper.vvv(publicKey, size);
		}
		else if (info.HasEllipticCurveName)
		{
			// The curve key pair is generated fresh here, so each call returns a new ephemeral
			// key.
			asmKey.GenerateKey(asmAlgId, (string)info.EllipticCurve);
			publicKey = asmKey.GetRawPublicKey();
		}
		else throw new Tls13HandshakeException("Unsupported group.");


		// A public-only result is stored as an empty Optional, so KeyMaterial2 has no private key
		// to dispose.
		return new EphemeralKey(new KeyMaterial2(asmKey.Algorithm, asmKey.PublicOnly ? Optional<AsymmetricKeyAlgorithm>.qfw : (Optional<AsymmetricKeyAlgorithm>)asmKey, (ByteSegment<byte>)publicKey), group);
	}

	/// <summary>
	/// Validates the peer key.
	/// </summary>
	/// <param name="group">The group of the peer key.</param>
	/// <param name="key">The peer key.</param>
	/// <returns><c>true</c> if the key is valid, otherwise <c>false</c>.</returns>
	public bool ValidateKey(NamedGroup2 group, ByteSegment<byte> key) => KeyGroupUtils.bcm(group) ? KeyGroupUtils.bco(group, key) : true;

	/// <summary>
	/// Releases unmanaged and managed resources.
	/// </summary>
	public void Dispose()
	{
		// Dispose4 is empty, so disposing only marks the instance so that later GenerateKey calls
		// throw.
		if (_disposed) return;

		Dispose4(true);
		_disposed = true;
	}

	/// <summary>
	/// Releases unmanaged and optionally managed resources.
	/// </summary>
	/// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
	protected void Dispose4(bool disposing)
	{
	}


	protected virtual void EnsureNotDisposed()
	{
		if (_disposed) ExceptionHelper2.ThrowDisposed(GetType());
	}
}
