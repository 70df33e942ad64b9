using System;

/// <summary>
/// Attaches a byte payload to the marked item.
/// </summary>
[MarkerAttribute2]
[AttributeUsage(
    AttributeTargets.Class |
    AttributeTargets.Property |
    AttributeTargets.Field |
    AttributeTargets.Event |
    AttributeTargets.Parameter |
    AttributeTargets.ReturnValue |
    AttributeTargets.GenericParameter,
    AllowMultiple = false,
    Inherited = false
)]
internal sealed class PayloadAttribute : Attribute
{
    /// <summary>
    /// The payload attached to the marked item.
    /// </summary>
    public readonly byte[] PayloadBytes;

    /// <summary>
    /// Initializes a new instance of the PayloadAttribute class.
    /// </summary>
    /// <param name="payload">A single byte of payload.</param>
    public PayloadAttribute(byte payload)
    {
        // A single byte is wrapped so consumers always read PayloadBytes as an array.
        this.PayloadBytes = new byte[] { payload };
    }

    /// <summary>
    /// Initializes a new instance of the PayloadAttribute class.
    /// </summary>
    /// <param name="payload">The payload bytes.</param>
    public PayloadAttribute(byte[] payload)
    {
        // The array is stored as given, not copied; a null argument leaves PayloadBytes null.
        this.PayloadBytes = payload;
    }
}
