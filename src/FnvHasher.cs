/*
 * Hashes a string to 32 bits by XOR-ing in each UTF-16 code unit and then multiplying; a null
 * string maps to 0.
 */
using System;

/// <summary>
/// Implementing the 32-bit FNV-1a hash algorithm.
/// </summary>
sealed class FnvHasher // https://en.wikipedia.org/wiki/Fowler%E2%80%93Noll%E2%80%93Vo_hash_function
{
    internal static UInt32 ComputeHash(string str)
    {
        UInt32 hash;
        int i;

        if (str == null)
            return 0;

        unchecked
        {
            hash = 2166136261;

            i = 0;
            while (i < str.Length)
            {
                char c = str[i];
                // The multiplication wraps modulo 2^32 inside unchecked rather than throwing.
                hash = (((UInt32)c) ^ hash) * 16777619;
                ++i;
            }
        }

        return hash;
    }
}
