using System;

using Rebex.Security.Cryptography;

/// <summary>
/// Creates the deriver of the (EC)DHE shared secret for a named group and the local private key.
/// </summary>
internal interface IHandshakeSecretDeriverProvider : IDisposable
{
	ISecretDeriver CreateDeriver(NamedGroup2 namedGroup, Optional<AsymmetricKeyAlgorithm> privateKey);
}
