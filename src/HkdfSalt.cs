using System;

/// <summary>
/// Key value object, represent input key data used by KDF (key derivation function)
/// </summary>
internal struct HkdfSalt : IEquatable<HkdfSalt>
{
    [SensitiveData]
    private bool isInitialized;

    [SensitiveData]
    private ByteSegment<byte> key;

    public HkdfSalt(ByteSegment<byte> key)
    {
        // Assigning default sets every field first, so isInitialized stays false unless
        // construction succeeds.
        this = default;
        // A null key is rejected, so IsInitialized being true implies Key is non-null.
        if (key.IsNull)
        {
            throw new ArgumentNullException(nameof(key));
        }
        this.key = key;
        this.isInitialized = true;
    }

    /// <summary>Contains true if instance was correctly initialized via constructor.</summary>
    public bool IsInitialized => isInitialized;

    /// <summary>Primitive representation of the object.</summary>
    public ByteSegment<byte> Key => key;

    /// <summary>
    /// Equality compares only the key segment and ignores isInitialized.
    /// </summary>
    public bool Equals(HkdfSalt other) => this.Key.Equals(other.Key);
    public override bool Equals(object obj) => obj is HkdfSalt && Equals((HkdfSalt)obj);
    public override int GetHashCode() => this.Key.GetHashCode();
    public static implicit operator ByteSegment<byte>(HkdfSalt ikm) => ikm.Key;
}
