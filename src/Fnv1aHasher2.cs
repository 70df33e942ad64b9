using System;

/// <summary>
/// Provides a non-cryptographic string hash algorithm.
/// </summary>
internal sealed class Fnv1aHasher2
{
    /// <summary>
    /// Computes the string hash code by the Fowler-Noll-Vo (FNV-1a) algorithm.
    /// </summary>
    /// <param name="s">The string which hash code is calculated.</param>
    /// <returns>The hash code, or zero for a null string.</returns>
    internal static uint ComputeHash(string s)
    {
        uint hash = 0;

        if (s != null)
        {
            // Standard 32-bit FNV offset basis; null maps to 0, while the empty string returns
            // this basis.
            hash = 0x811C9DC5;
            int i = 0;

            while (i < s.Length)
            {
                // Each UTF-16 char is XORed in whole, not per byte, then multiplied by the FNV
                // prime. The uint product wraps modulo 2^32 when unchecked, so Convert never sees
                // an out-of-range value.
                hash = Convert.ToUInt32((uint)(s[i++] ^ hash) * 0x1000193);
            }
        }

        return hash;
    }
}
