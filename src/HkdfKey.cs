using System;

/// <summary>
/// Key value object, represent pseudo random key (PRK) in HKDF - output by HKDF extract method
/// </summary>
internal struct HkdfKey : IEquatable<HkdfKey>
{
    private const string InvalidInstanceExceptionDescription = "Object is not valid (PseudoRandomKey).";

    [SensitiveData]
    private ByteSegment<byte> key;

    [SensitiveData]
    private bool isValid;

    public HkdfKey(ByteSegment<byte> key)
    {
        // Assigning default leaves isValid false, so default(HkdfKey) stays invalid.
        this = default;
        if (key.IsNull)
        {
            throw new ArgumentException(nameof(key));
        }
        this.key = key;
        // isValid is set only after the non-null check passes.
        this.isValid = true;
    }

    /// <summary>Primitive representation of the object.</summary>
    public ByteSegment<byte> Key => this.key;

    /// <summary>Contains true if instance was correctly initialized via constructor.</summary>
    public bool IsValid => this.isValid;

    /// <summary>
    /// This throws for a default instance that was never built through the constructor.
    /// </summary>
    public void EnsureValid()
    {
        if (!IsValid)
        {
            throw new InvalidOperationException(InvalidInstanceExceptionDescription);
        }
    }

    /// <summary>
    /// Equality compares only the key segment and ignores isValid.
    /// </summary>
    public bool Equals(HkdfKey other) => this.Key.Equals(other.Key);
    public override bool Equals(object obj) => obj is HkdfKey && Equals((HkdfKey)obj);
    public override int GetHashCode() => this.Key.GetHashCode();
    public static implicit operator ByteSegment<byte>(HkdfKey prk) => prk.Key;
}
