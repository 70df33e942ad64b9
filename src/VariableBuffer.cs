/*
 * Decryption-side buffer that checks an expected 16-byte tag. SetAuthTag records the tag, and
 * Complete compares it with the computed tag after the base processing and throws if they differ.
 */
using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

internal class VariableBuffer : CryptoBuffer, IDecryptor, ICipherTransform, IDisposable
{
    private Memory<byte> m_authTag;

    public VariableBuffer(byte[] key) : base(key, CryptoBuffer.Mode.Decrypt)
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public void SetAuthTag(byte[] buffer, int offset, int count)
    {
        ArgumentValidator.CheckBuffer(buffer, "buffer", offset, "offset", count, "count");
        if (count != 16)
        {
            throw new ArgumentException(InvalidTagLengthMessage);
        }
        // Stores a view over the caller's array, not a copy, so those bytes must stay unchanged
        // until Complete runs.
        m_authTag = buffer.AsMemory(offset, count);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    protected override void Complete()
    {
        // The base step runs before the tag is computed and compared.
        base.Complete();
        Span<byte> computedTag = TagBuffer.Span;
        Span<byte> expectedTag = m_authTag.Span;
        ComputeTag(computedTag);
        // The comparison takes the same time wherever the bytes differ. A tag that was never set
        // is empty, its length differs from the computed tag, and the check fails.
        if (!CryptographicOperations.FixedTimeEquals(computedTag, expectedTag))
        {
            throw new CryptographicException(TagMismatchMessage);
        }
    }
}
