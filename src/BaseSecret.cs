using System;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Represents basic secret.
/// </summary>
/// <remarks>
/// Based on <see href="https://datatracker.ietf.org/doc/html/rfc8446/#section-7.1">RFC8446 - 7.1. Key Schedule</see>
/// </remarks>
[SuppressMessage("Style", "IDE0200:Remove unnecessary lambda expression",
    Justification = "Avoiding  core CLR closure class allocation missing common delegate caching mechanism, we are falling in https://github.com/dotnet/roslyn/issues/5835.")]
internal struct BaseSecret
    : System.IEquatable<BaseSecret>
{
    /// <summary>
    /// Parts to create the "handshake context".
    /// </summary>
    /// <param name="secret">Secret.</param>
    /// <param name="hashSizeInBytes">The size in bytes of the output of the hash using with key.</param>
    public BaseSecret
        (HkdfKey secret, OptionalInt hashSizeInBytes)
    {
        // The key is validated and the hash size must be present before anything is stored.
        secret.EnsureValid();

        hashSizeInBytes.ThrowIfNoValue();

        key = secret;
        hashSize = hashSizeInBytes;

        // The secret must be exactly one hash output long, or construction throws.
        if (secret.Key.Count != (int)hashSizeInBytes)
        {
            throw new
                ArgumentException(
                    nameof(secret));
        }

        // Only this constructor sets the flag; a default instance stays invalid and the
        // conversions below throw for it.
        isValid = true;
    }

    /// <summary>
    /// IsInitiated
    /// </summary>
    public bool IsValid
        => isValid;

    public void EnsureValid()
    {
        // Guards every conversion so a default-constructed secret is never used as key material.
        if (IsValid == false) ExceptionHelper2.ThrowInvalidObject<BaseSecret>();
    }


    /// <summary>
    /// Internal secret.
    /// </summary>
    public ByteSegment<byte>
        Secret =>
        key.Key;

    /// <summary>
    /// The size in bytes of the output of the hash using with key.
    /// </summary>
    public OptionalInt
        Hash
        => hashSize;

    /// <summary>
    /// Internal struct secret.
    /// </summary>
    [SensitiveData]
    private readonly
        HkdfKey
        key;

    /// <summary>
    /// The size in bytes of the output of the hash using with key.
    /// </summary>
    [SensitiveData]
    private readonly
        OptionalInt hashSize;

    /// <summary>
    /// Ensurance property about instance validity
    /// </summary>
    [SensitiveData]
    private readonly bool
        isValid;

    /// <summary>
    /// Comparison for change of secret
    /// </summary>
    /// <param name="other"></param>
    public bool Equals(BaseSecret other)
        => key.Equals(other.key) &&
           hashSize.Equals(other.hashSize);

    /// <summary>
    /// Parent
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object obj)
        => obj is BaseSecret other && Equals(other);

    /// <summary>
    /// Just for compares.
    /// </summary>
    [SuppressMessage("Style", "IDE0200:Remove unnecessary lambda expression",
        Justification =
            "Roslyn bug about that warning https://github.com/dotnet/roslyn/issues/5835.")]
    public override
        int GetHashCode() =>
        key.GetHashCode() *
        397
        ^
        hashSize.
            GetHashCode();

    /// <summary>
    /// For debug output.
    /// </summary>
    /// <returns></returns>
    public override
        string
        ToString()
        =>
        StringFormatter.Format("BaseSecret: HashHashSizeInBytes: {0}, Secret: {1}", hashSize, key);

    /// <summary>
    /// Implicit conversions check validity first, so an uninitialised secret fails at the point of
    /// use.
    /// </summary>
    public static
        implicit
        operator
        HkdfKey(
            BaseSecret
                baseSecret)
    {
        baseSecret.EnsureValid();
        return
            baseSecret.
                key;
    }

    public static
        implicit
        operator
        ByteSegment<byte>(
            BaseSecret
                baseSecret)
    {
        baseSecret.EnsureValid();
        return
            baseSecret.
                Secret;
    }

    public static
        implicit
        operator
        Secret(
            BaseSecret
                baseSecret)
    {
        baseSecret.EnsureValid();
        return
            (Secret)
            baseSecret.
            key;
    }
}
