using System;

/// <summary>
/// Marks an attribute type.
/// </summary>
[MarkerAttribute2]
internal sealed class MarkerAttribute2 : Attribute
{
    /// <summary>
    /// Initializes a new instance of the MarkerAttribute2 class.
    /// </summary>
    public MarkerAttribute2()
    {
    }
}
