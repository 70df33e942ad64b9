using System;

/// <summary>
/// Generates and checks the ephemeral keys of key shares.
/// </summary>
internal interface KeyPairGenerator : IDisposable
{
	EphemeralKey GenerateKey(NamedGroup2 group);

	bool ValidateKey(NamedGroup2 group, ByteSegment<byte> key);
}
