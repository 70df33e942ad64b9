using System;

/// <summary>
/// Generator of random bytes and numbers. GetBytes and Next are the short names that the TLS
/// engines call.
/// </summary>
internal interface RandomBase : IDisposable
{
	ByteSegment<byte> GenerateRandomBytes(int numberOfBytes);

	uint NextUInt32();

	uint NextUInt32(uint mod);

	ByteSegment<byte> GetBytes(int numberOfBytes) => GenerateRandomBytes(numberOfBytes);

	uint Next(uint mod) => NextUInt32(mod);
}
