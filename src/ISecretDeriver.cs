using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Derives the shared secret of a key exchange from the peer's public key.
/// </summary>
internal interface ISecretDeriver : IDisposable
{
	Secret DeriveSharedKey(ByteSegment<byte> peerPublicKey, KeyDerivationParameters parameters);
}
