/*
 * Pairs a client Secret with an OptionalInt giving its expected length in bytes, and checks at
 * construction that the two agree. Validity lives in the isValid flag, set as the constructor's
 * last step after every check has passed. The implicit conversions to Secret and to a byte segment
 * call ThrowIfInvalid first, so an uninitialised default value fails there instead of passing an
 * empty secret on.
 */
using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Client secret of the TLS 1.3 key schedule, kept together with the hash size it was derived for.
/// </summary>
internal struct ClientSecret : IEquatable<ClientSecret>
{
    [SensitiveData]
    private readonly Secret secret;

    [SensitiveData]
    private readonly OptionalInt hashAlgorithm;

    [SensitiveData]
    private readonly bool isValid;

    public ClientSecret(Secret secret, OptionalInt hashAlgorithm)
    {
        // The secret's own validity check runs first, so a default Secret is refused before its
        // Value is read.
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
            ExceptionHelper2.ThrowInvalidObject<ClientSecret>();
    }

    public ByteSegment<byte> Value => this.secret.Value;

    public OptionalInt HashAlgorithm => this.hashAlgorithm;

    public bool Equals(ClientSecret other)
    {
        return this.secret.Equals(other.secret) && this.hashAlgorithm.Equals(other.hashAlgorithm);
    }

    public override bool Equals(object obj) 
        => obj is ClientSecret && Equals((ClientSecret)obj);

    public override int GetHashCode() 
        => (this.secret.GetHashCode() * 397) ^ this.hashAlgorithm.GetHashCode();

    public override string ToString()
        => $"{nameof(ClientSecret)}: HashHashSizeInBytes: {this.hashAlgorithm}, Secret: {this.secret}";

    public static implicit operator Secret(ClientSecret clientSecret)
    {
        clientSecret.ThrowIfInvalid();
        return clientSecret.secret;
    }

    public static implicit operator ByteSegment<byte>(ClientSecret clientSecret)
    {
        clientSecret.ThrowIfInvalid();
        return clientSecret.Value;
    }
}
