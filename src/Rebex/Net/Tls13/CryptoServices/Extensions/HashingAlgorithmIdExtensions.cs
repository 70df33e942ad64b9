using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography;

namespace Rebex.Net.Tls13.CryptoServices.Extensions
{
    /// <summary>
    /// Provides internal extension methods for the <see cref="HashingAlgorithmId"/> enumeration. 
    /// </summary>
    internal static class HashingAlgorithmIdExtensions
    {
        /// <summary>
        /// The cache holds one shared placeholder per algorithm id, so every caller for the same id
        /// gets the same segment and its contents are shared between them.
        /// </summary>
        private static readonly ConcurrentDictionary<HashingAlgorithmId, ByteSegment<byte>> _hashSizePlaceholders;
        /// <summary>
        /// The factory is kept in a field so that GetOrAdd gets the same delegate on every call and
        /// no new delegate is made per lookup.
        /// </summary>
        private static readonly Func<HashingAlgorithmId, ByteSegment<byte>> _cachedCreateHashSizePlaceholderArrayFunc;


        #region Ctor
        static HashingAlgorithmIdExtensions()
        {
            _hashSizePlaceholders = new ConcurrentDictionary<HashingAlgorithmId, ByteSegment<byte>>();
            // The placeholder length equals the hash size, for example 32 bytes for an id whose
            // hash size is 32.
            _cachedCreateHashSizePlaceholderArrayFunc = (hashAlgId) => new byte[(int)hashAlgId.GetHashSizeInBytes()];
        }
        #endregion


        #region Extension methods
        /// <summary>
        /// Gets the size of the hash, in bytes that contains the calculated result of the hashing algorithm.
        /// </summary>
        /// <param name="hashingAlgorithmId">The <see cref="HashingAlgorithmId"/> whose hash size will be calculated..</param>
        /// <returns><see cref="OptionalInt"/>The size of the hash, in bytes that contains the calculated result of the hashing algorithm.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static OptionalInt GetHashSizeInBytes(this HashingAlgorithmId hashingAlgorithmId)
        {
            // The OptionalInt returned here always has a value, because .Value is read before it
            // is wrapped.
            return new OptionalInt(HashingAlgorithm.GetHashByteSize(hashingAlgorithmId).Value);
        }


        /// <summary>
        /// A singletone that initializes empty byte segment for the specific <see cref="HashingAlgorithmId"/> containing the same amount 
        /// of bytes as the size of the hash, in bytes that contains the calculated result of the given hashing algorithm.
        /// </summary>
        /// <param name="hashingAlgorithmId">The <see cref="HashingAlgorithmId"/> whose hash size will be calculated..</param>
        /// <returns>Placeholder byte segment for the specific <see cref="HashingAlgorithmId"/> with the size of the hash, in bytes 
        /// that contains the calculated result of the given hashing algorithm.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ByteSegment<byte> GetHashSizePlaceholder(this HashingAlgorithmId hashingAlgorithmId)
        {
            // GetOrAdd may run the factory more than once when two threads race on the same id,
            // but only one result is stored and every caller gets that one.
            return _hashSizePlaceholders.GetOrAdd(hashingAlgorithmId, _cachedCreateHashSizePlaceholderArrayFunc);
        }
        #endregion
    }
}
