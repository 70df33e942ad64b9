/*
 * Wraps a Secret together with an OptionalInt whose value must equal the secret's length in bytes.
 * The pair flows back out as a Secret or a byte segment through implicit conversions. The
 * constructor is the only place isValid becomes true, so a default instance stays invalid and both
 * conversions throw on it. Value and HashAlgorithm read the fields without any check.
 */
using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Binder secret of the TLS 1.3 key schedule, kept together with the hash size it was derived for.
/// </summary>
internal struct BinderSecret : IEquatable<BinderSecret>
{
    [SensitiveData]
    private readonly Secret secret;

    [SensitiveData]
    private readonly OptionalInt hashAlgorithm;

    [SensitiveData]
    private readonly bool isValid;

    public BinderSecret(Secret secret, OptionalInt hashAlgorithm)
    {
        secret.ThrowIfInvalid();
        hashAlgorithm.ThrowIfNoValue();

        this.secret = secret;
        this.hashAlgorithm = hashAlgorithm;

        // The OptionalInt is read as a byte count, so a 48-byte secret paired with 32 throws
        // ArgumentException here.
        if (secret.Value.Length != (int)hashAlgorithm)
            throw new ArgumentException(nameof(secret));

        this.isValid = true;
    }

    public bool IsValid => this.isValid;

    public void ThrowIfInvalid()
    {
        if (!this.IsValid)
            ExceptionHelper2.ThrowInvalidObject<BinderSecret>();
    }

    public ByteSegment<byte> Value => this.secret.Value;

    public OptionalInt HashAlgorithm => this.hashAlgorithm;

    public bool Equals(BinderSecret other)
    {
        return this.secret.Equals(other.secret) 
            && this.hashAlgorithm.Equals(other.hashAlgorithm);
    }

    public override bool Equals(object obj)
    {
        return obj is BinderSecret && Equals((BinderSecret)obj);
    }

    /// <summary>
    /// The hash code mixes both fields and, as in Equals, leaves out isValid.
    /// </summary>
    public override int GetHashCode() 
        => (this.secret.GetHashCode() * 397) ^ this.hashAlgorithm.GetHashCode();

    public override string ToString()
        => $"{nameof(BinderSecret)}: HashHashSizeInBytes: {this.hashAlgorithm}, Secret: {this.secret}";

    public static implicit operator Secret(BinderSecret binderSecret)
    {
        binderSecret.ThrowIfInvalid();
        return binderSecret.secret;
    }

    public static implicit operator ByteSegment<byte>(BinderSecret binderSecret)
    {
        binderSecret.ThrowIfInvalid();
        return binderSecret.Value;
    }

}
