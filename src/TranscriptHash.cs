/*
 * Holds a transcript hash and the hashing algorithm it was computed with, and refuses any hash
 * whose length differs from that algorithm's size. It feeds key derivation through its implicit
 * conversion to LabelContext, which lets DeriveSecret take it as the context argument. That
 * conversion, like the one to a byte segment, calls ThrowIfInvalid first.
 */
using System;
using System.Runtime.CompilerServices;
using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Security.Cryptography;
using ByteArraySpan = ByteSegment<byte>;

/// <summary>
/// Determines the Hash of all previous handshake messages of the Transport Layer Security Handshake Protocol V1.3.
/// Its size must match the hash size of the selected hashing algorithm.
/// </summary>
internal struct TranscriptHash : IEquatable<TranscriptHash>
{
    [SensitiveData]
    private readonly ByteArraySpan bytesSpan;

    [SensitiveData]
    private readonly HashingAlgorithmId _hashingAlgorithmId;
    [SensitiveData]
    private readonly bool isInitialized;

    public TranscriptHash(ByteArraySpan hash, HashingAlgorithmId hashingAlgorithmId)
    {
        this = default;
        // For an algorithm with a 48-byte hash, a 32-byte input throws ArgumentException and the
        // instance is never marked initialised.
        if (hash.Length != (int)hashingAlgorithmId.GetHashSizeInBytes())
            throw new ArgumentException(nameof(hash));

        bytesSpan = hash;
        this._hashingAlgorithmId = hashingAlgorithmId;
        isInitialized = true;
    }

    public ByteArraySpan Hash => bytesSpan;

    public int Size => Hash.Length;

    public bool IsValid => isInitialized;

    public HashingAlgorithmId AlgorithmId => _hashingAlgorithmId;

    public void ThrowIfInvalid()
    {
        if (!this.IsValid) ExceptionHelper2.ThrowInvalidObject<TranscriptHash>();
    }

    /// <summary>
    /// Equality and the hash code use only the hash bytes, so AlgorithmId does not affect them.
    /// </summary>
    public bool Equals(TranscriptHash other) => this.Hash.Equals(other.Hash);

    public override bool Equals(object obj)
        => obj is TranscriptHash && Equals((TranscriptHash)obj);

    public override int GetHashCode() => this.Hash.GetHashCode();

    public static implicit operator ByteArraySpan(TranscriptHash messagesHash)
    {
        messagesHash.ThrowIfInvalid();
        return messagesHash.Hash;
    }

    public static implicit operator LabelContext(TranscriptHash messagesHash)
    {
        messagesHash.ThrowIfInvalid();
        return new LabelContext(messagesHash.Hash);
    }
}
