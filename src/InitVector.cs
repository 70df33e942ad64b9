/*
 * Wraps an initialization vector and a cipher key as value structs that pair a byte segment with
 * its size parameters, and groups two optional certificate chains in StorePair. Each struct's
 * constructor rejects bytes whose count differs from the declared size and marks the instance as
 * set, while a default-constructed struct stays unset. Equality and hashing combine the bytes and
 * the size. Converting a CipherKey to bytes checks the set flag first, but InitVector's conversion
 * does not.
 */
using System;
using System.Diagnostics;

internal struct InitVector : IEquatable<InitVector>
{
    [SensitiveData]
    private ByteSegment<byte> bytes;

    [SensitiveData]
    private readonly ByteSize parameters;

    [SensitiveData]
    private bool isSet;

    public InitVector(ByteSegment<byte> ivValue, ByteSize size)
    {
        // Example: a 16-byte segment with a size of 12 bytes throws, while equal counts pass.
        if (ivValue.Count != size.Bytes)
            throw new ArgumentException(nameof(ivValue));

        bytes = ivValue;

        parameters = size;
        // Only the constructor sets this, so default(InitVector) reports IsSet as false.
        isSet = true;
    }

    public bool IsSet => isSet;

    public ByteSegment<byte> Bytes => bytes;

    public ByteSize Parameters => parameters;

    /// <summary>
    /// Calls to this method are removed unless DEBUG is defined, so release builds do no check.
    /// </summary>
    [Conditional("DEBUG")]
    public void AssertSet()
    {
        if (!IsSet)
            ExceptionHelper2.ThrowInvalidObject<InitVector>();
    }

    public static implicit operator ByteSegment<byte>(InitVector iv) => iv.Bytes;

    public bool Equals(InitVector other) => bytes.Equals(other.bytes) && parameters.Equals(other.parameters);

    public override bool Equals(object obj) => obj != null && obj is InitVector && Equals((InitVector) obj);

    /// <summary>
    /// Multiplication binds tighter than XOR, so the bytes hash is scaled by 397 before being
    /// combined with the size hash.
    /// </summary>
    public override int GetHashCode() => bytes.GetHashCode() * 397 ^ parameters.GetHashCode();
}

internal struct CipherKey : IEquatable<CipherKey>
{
    [SensitiveData]
    private readonly KeySize2 keySize;

    [SensitiveData]
    private ByteSegment<byte> bytes;

    [SensitiveData]
    private bool isSet;

    public CipherKey(ByteSegment<byte> key, KeySize2 size)
    {
        if (key.Count != size.KeySizeInBytes)
            throw new ArgumentException(nameof(key));

        bytes = key;

        keySize = size;
        isSet = true;
    }

    public bool IsSet => isSet;

    public ByteSegment<byte> Bytes => bytes;

    public KeySize2 Parameters => keySize;

    public void AssertSet()
    {
        if (!IsSet)
            ExceptionHelper2.ThrowInvalidObject<CipherKey>();
    }

    public static implicit operator ByteSegment<byte>(CipherKey key)
    {
        // This AssertSet is not conditional, so a default key throws here in every build.
        key.AssertSet();
        return key.Bytes;
    }

    public bool Equals(CipherKey other) => bytes.Equals(other.bytes) && keySize.Equals(other.keySize);

    public override bool Equals(object obj) => obj != null && obj is CipherKey && Equals((CipherKey) obj);

    public override int GetHashCode() => bytes.GetHashCode() * 397 ^ keySize.GetHashCode();
}

internal class StorePair
{
    /// <summary>
    /// Both chains are None, and the private setters keep this shared instance from being changed
    /// through the public members.
    /// </summary>
    private static readonly StorePair empty = new StorePair(Optional<CertificateChain>.None, Optional<CertificateChain>.None);
    private Optional<CertificateChain> first;
    private Optional<CertificateChain> second;


    public StorePair(Optional<CertificateChain> firstValue, Optional<CertificateChain> secondValue)
    {
        First = firstValue;
        Second = secondValue;
    }

    public Optional<CertificateChain> First
    {
        get => first;
        private set => first = value;
    }

    public Optional<CertificateChain> Second
    {
        get => second;
        private set => second = value;
    }

    public static StorePair Empty => empty;
}
