/*
 * Encryption-side buffer whose ReadOutput writes the 16-byte tag from ComputeTag into the caller's
 * array at offset and returns 16.
 */
using System;
using System.Runtime.CompilerServices;

internal class Block16Buffer : CryptoBuffer, IEncryptor, ICipherTransform, IDisposable
{
    public Block16Buffer(byte[] key) : base(key, CryptoBuffer.Mode.Encrypt)
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public int ReadOutput(byte[] buffer, int offset)
    {
        ComputeTag(buffer.AsSpan(offset, 16));
        return 16;
    }
}
