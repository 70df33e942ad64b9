/*
 * Carries a resumption Secret plus an OptionalInt that fixes its length, and enforces the match
 * once, in the constructor. The fields are readonly and only the constructor sets isValid, so a
 * value reporting IsValid has a secret whose length equals the OptionalInt. The conversions to
 * Secret and to a byte segment check validity first; the plain properties do not.
 */
using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Resumption secret of the TLS 1.3 key schedule, kept together with the hash size it was derived for.
/// </summary>
internal struct ResumptionSecret : IEquatable<ResumptionSecret>
{
    [SensitiveData]
    private readonly Secret secret;

    [SensitiveData]
    private readonly OptionalInt hashAlgorithm;

    [SensitiveData]
    private readonly bool isValid;

    public ResumptionSecret(Secret secret, OptionalInt hashAlgorithm)
    {
        secret.ThrowIfInvalid();
        hashAlgorithm.ThrowIfNoValue();

        this.secret = secret;
        this.hashAlgorithm = hashAlgorithm;

        // The length check runs after the fields are assigned but before isValid is set, so a
        // mismatch throws and no valid instance leaves the constructor.
        if (secret.Value.Length != (int)hashAlgorithm)
            throw new ArgumentException(nameof(secret));

        this.isValid = true;
    }

    public bool IsValid => this.isValid;

    public void ThrowIfInvalid()
    {
        if (!this.IsValid)
            ExceptionHelper2.ThrowInvalidObject<ResumptionSecret>();
    }

    public ByteSegment<byte> Value => this.secret.Value;

    public OptionalInt HashAlgorithm => this.hashAlgorithm;

    public bool Equals(ResumptionSecret other)
    {
        return this.secret.Equals(other.secret) && this.hashAlgorithm.Equals(other.hashAlgorithm);
    }

    public override bool Equals(object obj) 
        => obj is ResumptionSecret && Equals((ResumptionSecret) obj);

    /// <summary>
    /// Combines the wrapped secret's hash with the OptionalInt's, matching the two fields Equals
    /// compares.
    /// </summary>
    public override int GetHashCode() 
        => (this.secret.GetHashCode() * 397) ^ this.hashAlgorithm.GetHashCode();

    public override string ToString()
        => $"{nameof(ResumptionSecret)}: HashHashSizeInBytes: {this.hashAlgorithm}, Secret: {this.secret}";

    public static implicit operator Secret(ResumptionSecret resumptionSecret)
    {
        resumptionSecret.ThrowIfInvalid();
        return resumptionSecret.secret;
    }

    public static implicit operator ByteSegment<byte>(ResumptionSecret resumptionSecret)
    {
        resumptionSecret.ThrowIfInvalid();
        return resumptionSecret.Value;
    }
}
