using System;

/// <summary>
/// Attaches a byte value to the marked item.
/// </summary>
[MarkerAttribute2]
[AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Struct |
    AttributeTargets.Method |
    AttributeTargets.Interface |
    AttributeTargets.Delegate,
    AllowMultiple = false,
    Inherited = false
)]
internal sealed class ByteValueAttribute : Attribute
{
    /// <summary>
    /// The value attached to the marked item.
    /// </summary>
    public readonly byte Value;

    /// <summary>
    /// Initializes a new instance of the ByteValueAttribute class.
    /// </summary>
    /// <param name="value">The value attached to the marked item.</param>
    public ByteValueAttribute(byte value)
    {
        // AllowMultiple is false, so each marked item carries at most one value.
        this.Value = value;
    }
}
