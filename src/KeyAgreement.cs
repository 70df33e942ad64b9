/*
 * Turns the local asymmetric key and a peer's public key into a Secret. Finite-field
 * Diffie-Hellman takes its own path: the raw shared secret is padded to the group's length and run
 * through HKDF-Extract together with the previous secret. Every other algorithm delegates to the
 * algorithm's key material deriver with the given parameters. The instance owns the algorithm
 * passed in and disposes it at most once.
 */
using System;

using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Security.Cryptography;

/// <summary>
/// Derives the shared secret of a key exchange with the remote peer.
/// </summary>
internal class KeyAgreement : ISecretDeriver, IDisposable {
    private readonly AsymmetricKeyAlgorithm _asymmetricKeyAlgorithm;
    private readonly NamedGroup2 _namedGroup;
    private bool _isDisposed;

    public KeyAgreement(AsymmetricKeyAlgorithm asymmetricKeyAlgorithm, NamedGroup2 namedGroup) {
        if(asymmetricKeyAlgorithm == null) throw new ArgumentNullException(nameof(asymmetricKeyAlgorithm));

        _asymmetricKeyAlgorithm = asymmetricKeyAlgorithm;
        _namedGroup = namedGroup;
        _isDisposed = false;
    }

    public AsymmetricKeyAlgorithm AsymmetricKeyAlgorithm {
        get {
            this.throwIfDisposed();
            return _asymmetricKeyAlgorithm;
        }
    }

    /// <summary>
    /// The algorithm id picks the path. For example, an ECDH key goes to the key material deriver,
    /// and a DiffieHellman key goes to the HKDF path.
    /// </summary>
    public Secret DeriveSharedKey(ByteSegment<byte> peerPublicKey, KeyDerivationParameters parameters) {
        this.throwIfDisposed();

        if(AsymmetricKeyAlgorithm.Algorithm != AsymmetricKeyAlgorithmId.DiffieHellman) {
            return this.deriveWithKeyMaterialDeriver(peerPublicKey, parameters);
        }
        return this.deriveDiffieHellmanSecret(peerPublicKey, parameters);
    }

    public void Dispose() {
        if(!_isDisposed) {
            if(AsymmetricKeyAlgorithm != null) {
                AsymmetricKeyAlgorithm.Dispose();
            }
            _isDisposed = true;
        }
    }

    private Secret deriveWithKeyMaterialDeriver(ByteSegment<byte> peerPublicKey, KeyDerivationParameters parameters) {
        using var deriver = AsymmetricKeyAlgorithm.GetKeyMaterialDeriver(peerPublicKey.ToArray());
        return new Secret((ByteSegment<byte>)deriver.DeriveKeyMaterial(parameters));
    }

    private Secret deriveDiffieHellmanSecret(ByteSegment<byte> peerPublicKey, KeyDerivationParameters parameters) {
        var keyMaterial = KeyGroupUtils.GetKeyMaterial(_namedGroup);
        var sharedSecret = AsymmetricKeyAlgorithm.GetSharedSecret(peerPublicKey.ToArray());
        // Pads on the left to the length of the group's keyMaterial.blt. A shared secret that
        // comes back shorter than that length still gives HKDF a fixed-length input.
        sharedSecret = ByteArrayHelper.PadLeft(sharedSecret, keyMaterial.blt.Length);
        // The output length is the hash size of parameters.HashAlgorithm, for example 32 bytes for
        // SHA-256. The previous secret and the padded shared secret, passed as the salt, are the
        // two inputs.
        return new Secret((ByteSegment<byte>)Hkdf.Extract(
            (ByteSegment<byte>)parameters.PreviousSecret,
            new HkdfSalt((ByteSegment<byte>)sharedSecret),
            (int)parameters.HashAlgorithm.GetHashSizeInBytes(),
            parameters.HashAlgorithm));
    }

    private void throwIfDisposed() {
        if(_isDisposed) ExceptionHelper2.ThrowDisposed(GetType());
    }
}
