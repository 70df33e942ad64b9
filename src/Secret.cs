/*
 * Holds keying material as a non-empty byte segment and converts it to and from the HKDF types
 * used by the key schedule. Building a Secret from an HkdfKey or from OutputKeyingMaterial goes
 * through the constructor, so empty key material is refused there. Converting to a byte segment or
 * to an HkdfKey needs IsValid, which a default instance lacks.
 */
using System;
using System.Runtime.CompilerServices;
using ByteArraySpan = ByteSegment<byte>;

/// <summary>
/// Defines secure keying material used by the key derivation.
/// </summary>
internal struct Secret : IEquatable<Secret>
{
    [SensitiveData]
    private readonly ByteArraySpan secretBytesSpan;
    [SensitiveData]
    private readonly bool isInitialized;

    public Secret(ByteArraySpan secret)
    {
        // Empty input raises ArgumentNullException, so every Secret built by this constructor has
        // at least one byte.
        if (secret.IsEmpty) throw new ArgumentNullException(nameof(secret));
        this.secretBytesSpan = secret;
        this.isInitialized = true;
    }

    public bool IsValid => isInitialized;

    public ByteArraySpan Value => secretBytesSpan;

    public void ThrowIfInvalid()
    {
        if (!this.IsValid) ExceptionHelper2.ThrowInvalidObject<Secret>();
    }

    /// <summary>
    /// Equality and GetHashCode look only at Value; the isInitialized flag is not compared.
    /// </summary>
    public bool Equals(Secret other) => this.Value.Equals(other.Value);

    public override bool Equals(object obj)
        => obj is Secret && Equals((Secret)obj);

    public override int GetHashCode() => this.Value.GetHashCode();

    public override string ToString()
        => $"{nameof(Value)}: {this.secretBytesSpan}";

    public static implicit operator ByteArraySpan(Secret secret)
    {
        secret.ThrowIfInvalid();
        return secret.Value;
    }

    public static implicit operator HkdfKey(Secret secret)
    {
        secret.ThrowIfInvalid();
        return new HkdfKey(secret.Value);
    }

    public static implicit operator Secret(HkdfKey pseudoRandomKey) => new Secret(pseudoRandomKey.Key);

    public static implicit operator Secret(OutputKeyingMaterial outputKeyingMaterial) => new Secret(outputKeyingMaterial.KeyMaterial);


}
