using System;
using System.Runtime.CompilerServices;

/// <summary>
/// Determines the context bytes bound into an HKDF label, e.g. the transcript hash of the TLS handshake.
/// </summary>
internal struct LabelContext : IEquatable<LabelContext>
{
    // This encodes the underlying message hash 
    [SensitiveData]
    private readonly ByteSegment<byte> messageHash;

    [SensitiveData]
    private readonly bool isInitialized;

    public LabelContext(ByteSegment<byte> messageHash)
    {
        // Clears every field before assignment; an empty messageHash is still accepted and marks
        // the context valid.
        this = default(LabelContext);

        this.messageHash = messageHash;
        this.isInitialized = true;
    }

    public bool IsValid => this.isInitialized;

    public ByteSegment<byte> Bytes => this.messageHash;

    /// <summary>
    /// Equality compares only the bytes, so an uninitialized context and one built from empty bytes
    /// may compare equal.
    /// </summary>
    public bool Equals(LabelContext other) => this.Bytes.Equals(other.Bytes);

    public override bool Equals(object obj)
        => obj is LabelContext && Equals((LabelContext)obj);

    public override int GetHashCode() => this.Bytes.GetHashCode();

    public static implicit operator ByteSegment<byte>(LabelContext context)
    {
        // Only the conversion checks validity; Bytes can still be read from a default instance.
        if (!context.IsValid) ExceptionHelper2.ThrowInvalidObject<LabelContext>();
        return context.Bytes;
    }
}
