using System;
using System.Buffers;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

internal static class Hkdf
{
    /// <summary>
    /// Performs the HKDF Extract operation with the specified hash algorithm and returns a pseudo-random key (PRK).
    /// </summary>
    /// <param name="salt">The salt to use on HMAC key. If 'NULL', 'hashSizeInBytes' zeroes are used.</param>
    /// <param name="ikm">The input key material.</param>
    /// <param name="hashSizeInBytes">The hash size in bytes.</param>
    public static HkdfKey Extract(ByteSegment<byte> salt, HkdfSalt ikm, int hashSizeInBytes, HashingAlgorithmId hashingAlgorithmId)
    {
        // if built-in functionality applies, use it
        if (IsSupportedByDotNet(hashingAlgorithmId))
        {
            // The built-in path skips the checks below, and a null salt is passed as null so the
            // runtime applies its own all-zero default.
            return new HkdfKey((ByteSegment<byte>)HKDF.Extract(new HashAlgorithmName(hashingAlgorithmId.ToString()), ikm.Key.ToArray(), salt.IsNull ? null : salt.ToArray()));
        }

        // validate input values
        if (hashSizeInBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(hashSizeInBytes));
        }
        if (ikm.Key.IsNull)
        {
            throw new ArgumentException(nameof(ikm));
        }

        // validate and fix salt
        bool saltNull = salt.IsNull;
        if (saltNull)
        {
            // Rent may return a longer array that holds old data, so only the first
            // hashSizeInBytes bytes are cleared and wrapped.
            byte[] zeroSalt = ArrayPool<byte>.Shared.Rent(hashSizeInBytes);
            Array.Clear(zeroSalt, 0, hashSizeInBytes);
            salt = ArrayExtensions.AsSpan<byte>(zeroSalt, 0, hashSizeInBytes);
        }

        // create a hash algorithm
        using (var hash = new HashingAlgorithm(hashingAlgorithmId))
        {
            hash.KeyMode = HashingAlgorithmKeyMode.HMAC;
            // Extract is PRK = HMAC(salt, IKM): the salt is the HMAC key and the input key
            // material is the message.
            hash.SetKey(salt.ToArray());

            byte[] pseudoRandomKey = hash.ComputeHash(ikm.Key.ToArray());

            if (saltNull)
            {
                // The buffer goes back to the pool only when it was rented above, and only after
                // the hash is computed from it.
                ArrayPool<byte>.Shared.Return(salt.Array, false);
            }

            return new HkdfKey((ByteSegment<byte>)pseudoRandomKey);
        }
    }

    /// <summary>
    /// Performs the HKDF Expand operation with the specified hash algorithm.
    /// This function can work directly with the return value of Extract.
    /// </summary>
    /// <param name="key">The pseudo-random key (PRK).</param>
    /// <param name="info">The optional context and application specific information.</param>
    /// <param name="hashSize">The hash size in bytes.</param>
    /// <param name="requiredOutputLength">The length of the required key material in bytes.</param>
    public static OutputKeyingMaterial Expand(
         HkdfKey key,
         ByteSegment<byte> info,
         int hashSize,
         int requiredOutputLength,
         HashingAlgorithmId hashingAlgorithmId)
    {
        // if built-in functionality applies, use it
        if (IsSupportedByDotNet(hashingAlgorithmId))
        {
            var alg = new HashAlgorithmName(hashingAlgorithmId.ToString());
            return new OutputKeyingMaterial((ByteSegment<byte>)HKDF.Expand(alg, key.Key.ToArray(), requiredOutputLength, info.IsNull ? null : info.ToArray()));
        }

        // validate input values
        if (key.Key.IsNull)
        {
            throw new ArgumentException(nameof(key));
        }
        if (requiredOutputLength <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(requiredOutputLength));
        }
        if (hashSize <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(hashSize));
        }
        // The PRK must be at least hashSize bytes long.
        if (key.Key.Length < hashSize)
        {
            throw new ArgumentException(nameof(key));
        }

        // validate and fix info
        ByteSegment<byte> infoSegment = info.IsNull ? (ByteSegment<byte>)EmptyArrays.Bytes : info;
        byte[] infoBytes = infoSegment.Array;
        int infoOffset = info.IsNull ? 0 : info.Offset;
        int infoLength = info.Count;

        int hashByteSize = HashingAlgorithm.GetHashByteSize(hashingAlgorithmId).Value;
        // The block counter is one byte, which allows at most 255 blocks. For example, with
        // SHA-256 the limit is 255 * 32 = 8160 bytes.
        if (requiredOutputLength > MaxOutputLength(hashByteSize))
        {
            throw new ArgumentOutOfRangeException(nameof(requiredOutputLength));
        }

        byte[] Tprev;
        byte[] T0 = Array.Empty<byte>();
        byte[] iterationIdentifier = new byte[1];
        byte[] outputKeyingMaterial = new byte[requiredOutputLength];
        int generatedBytesCount = 0;

        // create a HMAC instance
        using (var hmac = new HashingAlgorithm(hashingAlgorithmId))
        {
            hmac.KeyMode = HashingAlgorithmKeyMode.HMAC;
            hmac.SetKey(key.Key.ToArray());

            using (var transform = hmac.CreateTransform())
            {
                // Each block is T(i) = HMAC(PRK, T(i-1) | info | i), where T(0) is empty and i
                // starts at 1.
                for (var iteration = 1; generatedBytesCount < requiredOutputLength;)
                {
                    // Reset starts a fresh HMAC with the same key for each block.
                    transform.Reset();

                    transform.Process(T0, 0, T0.Length);
                    transform.Process(infoBytes, infoOffset, infoLength);

                    // The length check above keeps iteration at or below 255, so this cast never
                    // wraps.
                    iterationIdentifier[0] = (byte)iteration;
                    transform.Process(iterationIdentifier, 0, 1);

                    Tprev = transform.GetHash();
                    T0 = Tprev;

                    // The last block is truncated. For example, 40 bytes with a 32-byte hash
                    // copies 32 bytes and then 8.
                    int bytesToCopy = Math.Min(hashByteSize, requiredOutputLength - generatedBytesCount);

                    Array.Copy(Tprev, 0, outputKeyingMaterial, generatedBytesCount, bytesToCopy);
                    generatedBytesCount += bytesToCopy;

                    iteration++;
                }
            }
        }

        return new OutputKeyingMaterial((ByteSegment<byte>)outputKeyingMaterial);
    }

    /// <summary>
    /// On .NET Framework, and for MD4 or SHA224, the manual HMAC loop is used instead of the
    /// built-in routine.
    /// </summary>
    private static bool IsSupportedByDotNet(HashingAlgorithmId hashingAlgorithmId)
    {
        if (ArgumentValidator.IsDotNetFramework)
        {
            return false;
        }
        if (hashingAlgorithmId == HashingAlgorithmId.MD4)
        {
            return false;
        }
        return hashingAlgorithmId != HashingAlgorithmId.SHA224; // It is not supported in .NET
    }

    public static int MaxOutputLength(int hashByteSize) => 255 * hashByteSize;
}
