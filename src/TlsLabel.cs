/*
 * Turns a label string into ASCII bytes once, at construction, and keeps both forms so the key
 * schedule can write the bytes into an HKDF label. Encoding goes through LabelSelector, a
 * FuncUtils.Memoize wrapper around RawLabelSelector. A default instance is invalid and its
 * RawLabel reads "<Null>". The implicit byte-segment conversion calls ThrowIfInvalid before
 * handing out Value.
 */
using System;
using System.Runtime.CompilerServices;
using System.Text;
using Rebex.Utils.Functional;
using ByteArraySpan = ByteSegment<byte>;

/// <summary>
/// Determines the label to use for keying the key derivation hashing function.
/// The raw label is kept together with its ASCII encoding in <see cref="Value"/>.
/// </summary>
internal struct TlsLabel : IEquatable<TlsLabel>
{
    [SensitiveData]
    private static readonly Func<string, ByteArraySpan> LabelSelector = FuncUtils.Memoize<ByteArraySpan, string>(RawLabelSelector);

    [SensitiveData]
    private readonly string rawLabel;
    [SensitiveData]
    private readonly ByteArraySpan value;
    [SensitiveData]
    private readonly bool isInitialized;

    public TlsLabel(string rawLabel)
    {
        this = default;

        // A null string is rejected, but an empty string is accepted and yields a zero-length
        // Value.
        if (rawLabel == null) throw new ArgumentNullException(nameof(rawLabel));

        this.rawLabel = rawLabel;
        this.value = LabelSelector(rawLabel);
        this.isInitialized = true;
    }

    public bool IsValid => isInitialized;

    public ByteArraySpan Value => value;

    public string RawLabel => rawLabel ?? "<Null>";

    public static implicit operator ByteArraySpan(TlsLabel label)
    {
        label.ThrowIfInvalid();
        return label.Value;
    }

    public bool Equals(TlsLabel other) => this.RawLabel.Equals(other.RawLabel);

    public override bool Equals(object obj)
        => obj is TlsLabel && Equals((TlsLabel)obj);

    public override int GetHashCode() => this.Value.GetHashCode();

    public void ThrowIfInvalid()
    {
        if (!this.IsValid) ExceptionHelper2.ThrowInvalidObject<TlsLabel>();
    }

    /// <summary>
    /// Encoding.ASCII replaces characters outside 0–127 with '?', so two different raw labels can
    /// encode to the same bytes.
    /// </summary>
    private static ByteArraySpan RawLabelSelector(string init) => (ByteArraySpan)Encoding.ASCII.GetBytes(init);

    public override string ToString() => $"{nameof(this.IsValid)}: {this.IsValid}, " +
                                         $"{nameof(this.RawLabel)}: {this.RawLabel}, " +
                                         $"{nameof(this.Value)}: {this.Value}";


}
