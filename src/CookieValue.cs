using System;

/// <summary>
/// Holds the non-empty data of a cookie.
/// </summary>
internal struct CookieValue
{
    [SensitiveData]
    private ByteSegment<byte> data;

    /// <summary>
    /// Initializes a new instance of the <see cref="CookieValue"/> struct.
    /// </summary>
    /// <param name="value">The cookie data.</param>
    /// <exception cref="ArgumentNullException">The cookie data is empty.</exception>
    public CookieValue(ByteSegment<byte> value)
    {
        // A struct constructor must assign every field before throwing or returning.
        this = default(CookieValue);
        // An empty cookie is rejected, so every constructed value holds at least one byte.
        if (value.IsEmpty)
            throw new ArgumentNullException(nameof(value));

        this.data = value;
    }

    /// <summary>
    /// Gets the cookie data.
    /// </summary>
    public ByteSegment<byte> Value => this.data;
}
