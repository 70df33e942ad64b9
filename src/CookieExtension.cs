using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents a Cookie extension.
/// </summary>
/// <remarks>
/// <para>
/// The "cookie" extension serves two primary purposes:
/// </para>
/// <para>
/// * Allowing the server to force the client to demonstrate reachability at their apparent network address
/// (thus providing a measure of DoS protection).  This is primarily useful for non-connection-oriented transports.
/// </para>
/// <para>
/// * Allowing the server to offload state to the client, thus allowing it to send a HelloRetryRequest without
/// storing any state. The server can do this by storing the hash of the "ClientHello" in the HelloRetryRequest
/// cookie.
/// </para>
/// </remarks>
internal class CookieExtension : HandshakeExtension, IEquatable<CookieExtension>
{
    [SensitiveData]
    private CookieValue cookie;
    private ushort cachedLength;

    /// <summary>
    /// Initializes a new instance of the <see cref="CookieExtension"/> class.
    /// </summary>
    /// <param name="cookieData">The cookie.</param>
    /// <param name="messageType">Type of the message.</param>
    public CookieExtension(CookieValue cookieData, HandshakeType2 messageType)
        : base(ExtensionType.Cookie, messageType)
    {
        this.cookie = cookieData;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="CookieExtension"/> class.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="messageType">Type of the message.</param>
    public CookieExtension(ByteSegment<byte> data, HandshakeType2 messageType)
        : base(ExtensionType.Cookie, data, messageType)
    {
        this.Init();
    }

    /// <summary>
    /// Gets the cookie value.
    /// </summary>
    public ByteSegment<byte> Cookie => this.cookie.Value;

    /// <inheritdoc />
    public bool Equals(CookieExtension other)
    {
        return this.Cookie.Equals(other.Cookie);
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        return obj is CookieExtension extension && this.Equals(extension);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return this.Cookie.GetHashCode();
    }

    protected override ushort ComputeDataLength()
    {
        // The extension data is the two-byte cookie length plus the cookie bytes; a 32-byte cookie
        // gives 34.
        this.cachedLength = (ushort)(2 + this.Cookie.Length);
        return this.cachedLength;
    }

    protected override void WriteData(PacketWriter writer)
    {
        // Writes the extension length and then the inner cookie length, matching the layout Init
        // reads.
        writer.WriteUInt16(this.cachedLength);
        writer.WriteUInt16((ushort)this.Cookie.Length);
        SegmentExtensions2.WriteSegment(writer, this.Cookie);
    }

    private void Init()
    {
        using (var reader = BufferPool2.Shared.Rent(this.Data))
        {
            // The outer length must cover at least the two-byte cookie length and some cookie
            // bytes.
            if (reader.ReadUInt16() < 4)
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

            var totalLength = reader.ReadUInt16();
            // A cookie must carry at least one byte of opaque data.
            switch (totalLength)
            {
                // must have an opaque variable for cookie data - at least 1 byte
                case <= 0:
                    throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }

            this.cookie = new CookieValue(reader.ReadBytes(totalLength));

            // Any bytes left after the cookie mean the declared lengths do not match the data.
            if (ReaderExtensions.IsAtEnd(reader))
                return;

            // Unknown bytes in the reader.
            throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
        }
    }
}
