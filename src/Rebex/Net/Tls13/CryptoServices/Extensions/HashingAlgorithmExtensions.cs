/*
 * Extension method that checks a HashingAlgorithm argument for null and returns the digest size in
 * bytes that its Algorithm value reports.
 */
using System;
using Rebex.Security.Cryptography;

namespace Rebex.Net.Tls13.CryptoServices.Extensions
{
    internal static class HashingAlgorithmExtensions
    {
        public static OptionalInt GetHashSizeInBytes(this HashingAlgorithm hashingAlgorithm)
        {
            if (hashingAlgorithm == null)
                throw new ArgumentNullException(nameof(hashingAlgorithm));

            return hashingAlgorithm.Algorithm.GetHashSizeInBytes();
        }
    }
}
