using System;

/// <summary>
/// Key value object, represent one derived key by derivation key function (KDF) such as HKDF derived key from input key
/// </summary>
internal struct OutputKeyingMaterial : IEquatable<OutputKeyingMaterial>
{
    [SensitiveData]
    private ByteSegment<byte> keyMaterial;

    public OutputKeyingMaterial(ByteSegment<byte> key)
    {
        // Assigning default sets all fields before the null check can throw.
        this = default;
        // A null key is rejected, so a constructed instance always holds material.
        if (key.IsNull)
        {
            throw new ArgumentNullException(nameof(key));
        }
        this.keyMaterial = key;
    }

    /// <summary>Primitive representation of the object.</summary>
    public ByteSegment<byte> KeyMaterial => keyMaterial;

    /// <summary>
    /// Equality is delegated entirely to ByteSegment equality of the key material.
    /// </summary>
    public bool Equals(OutputKeyingMaterial other) => this.KeyMaterial.Equals(other.KeyMaterial);
    public override bool Equals(object obj) => obj is OutputKeyingMaterial && Equals((OutputKeyingMaterial)obj);
    public override int GetHashCode() => this.KeyMaterial.GetHashCode();
    public static implicit operator ByteSegment<byte>(OutputKeyingMaterial ikm) => ikm.KeyMaterial;
}
