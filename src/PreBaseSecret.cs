/*
 * Wraps the secret for the first step of key derivation, pairing it with an OptionalInt that must
 * equal its byte length. Empty builds a starting value for a chosen hashing algorithm. It takes
 * the placeholder bytes and the hash size from that algorithm and sends them through the ordinary
 * constructor, so the same Secret and length checks apply. The implicit conversions to Secret and
 * to a byte segment require IsValid, which only a completed constructor sets.
 */
using System;
using System.Runtime.CompilerServices;
using Rebex.Net.Tls13.CryptoServices.Extensions;
using Rebex.Security.Cryptography;

/// <summary>
/// Pre-base secret is the initial stage of the key derivation, kept together with the hash size it was derived for.
/// <para>
/// <see cref="Empty"/> creates a placeholder secret of the hash size of the selected <see cref="HashingAlgorithmId"/>.
/// </para>
/// </summary>
internal struct PreBaseSecret : IEquatable<PreBaseSecret>
{
    [SensitiveData]
    private readonly Secret secret;

    [SensitiveData]
    private readonly OptionalInt hashAlgorithm;

    [SensitiveData]
    private readonly bool isValid;

    public PreBaseSecret(Secret secret, OptionalInt hashAlgorithm)
    {
        secret.ThrowIfInvalid();
        hashAlgorithm.ThrowIfNoValue();

        this.secret = secret;
        this.hashAlgorithm = hashAlgorithm;

        if (secret.Value.Length != (int)hashAlgorithm)
            throw new ArgumentException(nameof(secret));

        this.isValid = true;
    }

    public bool IsValid => this.isValid;

    public void ThrowIfInvalid()
    {
        if (!this.IsValid)
            ExceptionHelper2.ThrowInvalidObject<PreBaseSecret>();
    }

    public ByteSegment<byte> Value => this.secret.Value;

    public OptionalInt HashAlgorithm => this.hashAlgorithm;

    public bool Equals(PreBaseSecret other)
    {
        return this.secret.Equals(other.secret) && this.hashAlgorithm.Equals(other.hashAlgorithm);
    }

    public override bool Equals(object obj) =>  obj is PreBaseSecret && Equals((PreBaseSecret)obj);

    public override int GetHashCode() => this.secret.GetHashCode() * 397 ^ this.hashAlgorithm.GetHashCode();

    public override string ToString()
        => $"{nameof(PreBaseSecret)}: HashHashSizeInBytes: {this.hashAlgorithm}, Secret: {this.secret}";

    public static implicit operator Secret(PreBaseSecret preBaseSecret)
    {
        preBaseSecret.ThrowIfInvalid();
        return preBaseSecret.secret;
    }

    public static implicit operator ByteSegment<byte>(PreBaseSecret preBaseSecret)
    {
        preBaseSecret.ThrowIfInvalid();
        return preBaseSecret.Value;
    }

    public static PreBaseSecret Empty(HashingAlgorithmId hashingAlgorithmId)
        => new PreBaseSecret(new Secret(hashingAlgorithmId.GetHashSizePlaceholder()), hashingAlgorithmId.GetHashSizeInBytes());

}
