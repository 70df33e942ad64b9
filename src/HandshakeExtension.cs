using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents a common extension of the TLS1.3 handshake protocol exchange.
/// </summary>
internal abstract class HandshakeExtension : IEquatable<HandshakeExtension>
{
    /// <summary>
    /// The cached encoded length of the extension.
    /// </summary>
    private ushort? cachedContentLength;
    [SensitiveData] private ByteSegment<byte> rawData;
    [SensitiveData] private ExtensionType type;
    [SensitiveData] private HandshakeType2 messageType;

    /// <summary>
    /// Calculates the length of the inner content of the extension.
    /// </summary>
    /// <returns>length of the content</returns>
    protected abstract ushort ComputeDataLength();

    /// <summary>
    /// Writes all types specific data to the writer.
    /// </summary>
    /// <param name="writer">The byte writer.</param>
    protected abstract void WriteData(PacketWriter writer);

    /// <summary>
    /// Initializes a new instance of the <see cref="HandshakeExtension"/> class.
    /// </summary>
    /// <param name="extensionType">Type of the extension.</param>
    /// <param name="messageType">The message type of the extension.</param>
    protected HandshakeExtension(ExtensionType extensionType, HandshakeType2 messageType)
    {
        this.type = extensionType;
        this.messageType = messageType;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HandshakeExtension"/> class.
    /// </summary>
    /// <param name="extensionType">Type of the extension.</param>
    /// <param name="data">The raw data of this extension.</param>
    /// <param name="messageType">The message type of the extension.</param>
    protected HandshakeExtension(ExtensionType extensionType, ByteSegment<byte> data, HandshakeType2 messageType)
    {
        this.type = extensionType;
        this.rawData = data;
        this.messageType = messageType;
        // Raw data here excludes the type field but includes the two-byte length prefix, so the
        // cached total is 2 for the type plus the segment; a 10-byte segment gives 12.
        this.cachedContentLength = (ushort)(2 + data.Length);
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HandshakeExtension" /> class.
    /// </summary>
    /// <param name="extensionType">Type of the extension.</param>
    /// <param name="messageType">Type of the message.</param>
    /// <param name="packageLength">Length of the package.</param>
    protected HandshakeExtension(ExtensionType extensionType, HandshakeType2 messageType, ushort packageLength)
        : this(extensionType, packageLength)
    {
        this.messageType = messageType;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="HandshakeExtension" /> class.
    /// </summary>
    /// <param name="extensionType">Type of the extension.</param>
    /// <param name="packageLength">Length of the package.</param>
    protected HandshakeExtension(ExtensionType extensionType, ushort packageLength)
    {
        this.type = extensionType;
        // Adds 4 for the type and length fields of the header; a package length of 6 gives 10.
        this.cachedContentLength = (ushort)(4 + packageLength);
        this.messageType = HandshakeType2.Undefined;
    }

    /// <summary>
    /// Gets the extension type.
    /// </summary>
    /// <value>
    /// The extension type.
    /// </value>
    public ExtensionType ExtensionType => this.type;

    /// <summary>
    /// Indicates whether the extension is a known extension supported by this library.
    /// </summary>
    public bool IsKnownType => TlsHelpers.IsKnownExtension(this.type);

    /// <summary>
    /// Gets the raw data of the extension.
    /// </summary>
    public ByteSegment<byte> Data => this.rawData;

    /// <summary>
    /// Gets a value which indicates whether this instance is written to the message.
    /// </summary>
    public virtual bool IsIncluded => true;

    /// <summary>
    /// Gets the length of this instance inclusive the extension header.
    /// </summary>
    /// <returns>complete length</returns>
    public ushort GetEncodedLength()
    {
        // Once a length is cached it is returned as is, so a subclass whose content changes after
        // the first call keeps reporting the old length.
        var completeLength = this.cachedContentLength;
        if (completeLength.HasValue)
            return completeLength.Value;

        completeLength = this.ComputeEncodedLength();
        this.cachedContentLength = completeLength;
        return completeLength.GetValueOrDefault();
    }

    /// <summary>
    /// Gets the type of the handshake message the extension belongs to.
    /// </summary>
    public HandshakeType2 Context => this.messageType;

    /// <summary>
    /// Writes the complete extension to the packet byte stream.
    /// </summary>
    /// <param name="packetStream">The packet stream.</param>
    /// <exception cref="System.ArgumentNullException">packetStream</exception>
    public void WriteTo(PacketWriter packetStream)
    {
        if (packetStream == null)
            throw new System.ArgumentNullException(nameof(packetStream));

        if (!this.IsIncluded)
            return;

        // The type is written first and the content second, matching the wire order of type,
        // length, body.
        this.WriteExtensionType(packetStream);
        this.WriteContent(packetStream);
    }

    /// <summary>
    /// Writes the extension type to the packet byte stream.
    /// </summary>
    /// <param name="packetStream">The packet stream.</param>
    public void WriteExtensionType(PacketWriter packetStream)
    {
        packetStream.WriteUInt16((ushort)this.type);
    }

    /// <summary>
    /// Creates a copy of this extension and returns it as new copy for use in another collection.
    /// </summary>
    /// <returns>
    /// an extension with the same values
    /// </returns>
    public HandshakeExtension Copy()
    {
        // Instances parsed from raw bytes are shared rather than copied, and excluded extensions
        // are returned unchanged because they write nothing.
        if (!this.rawData.IsEmpty || !this.IsIncluded)
            return this;

        using (var buffer = BufferPool2.SharedPool.Rent())
        {
            // The content is serialized into a pooled buffer and parsed back through the factory,
            // so the copy is of the same concrete type as a freshly read extension.
            this.WriteContent(buffer);
            return CreateExtension(this.type, buffer.ToSegment(), this.messageType);
        }
    }

    /// <summary>
    /// Determines whether the specified <see cref="HandshakeExtension" /> is equal to this instance.
    /// </summary>
    /// <param name="other">The instance to compare with.</param>
    /// <returns></returns>
    public bool Equals(HandshakeExtension other)
    {
        // Only type and raw bytes are compared, so two built (not parsed) extensions of the same
        // type with empty raw data compare equal here unless a subclass overrides this.
        return this.type == other.type && this.rawData.Equals(other.rawData);
    }

    /// <summary>
    /// Returns this instance as the requested extension type.
    /// </summary>
    /// <typeparam name="T">extension type</typeparam>
    /// <returns>this instance or null if it is not of the requested type</returns>
    public T AsType<T>() where T : HandshakeExtension
    {
        return this as T;
    }

    /// <summary>
    /// Determines whether the specified <see cref="object" />, is equal to this instance.
    /// </summary>
    /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
    /// <returns>
    ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
    /// </returns>
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        return obj is HandshakeExtension extension && this.Equals(extension);
    }

    /// <summary>
    /// Returns a hash code for this instance.
    /// </summary>
    /// <returns>
    /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
    /// </returns>
    public override int GetHashCode()
    {
        // Multiplying by 397 before mixing in the type spreads hash values for extensions sharing
        // the same raw bytes.
        return this.rawData.GetHashCode() * 397 ^ (ushort)this.type;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        return StringFormatter.FormatInvariant("{0}: data=byte[{1}]", TlsHelpers.GetExtensionTypeName(this.ExtensionType), this.Data.Length);
    }

    /// <summary>
    /// Computes the length of this instance inclusive the extension header.
    /// </summary>
    /// <returns>complete length</returns>
    protected virtual ushort? ComputeEncodedLength()
    {
        // The 4 covers the two-byte type and two-byte length header ahead of the content.
        return (ushort)(4 + this.ComputeDataLength());
    }

    private void WriteContent(PacketWriter packetStream)
    {
        // Parsed extensions replay their raw bytes verbatim, which already hold the length prefix,
        // so WriteData is skipped for them.
        if (!this.rawData.IsEmpty)
        {
            SegmentExtensions2.WriteSegment(packetStream, this.rawData);
            return;
        }

        // Subclasses fill their own cached lengths inside ComputeDataLength, and WriteData relies
        // on those, so it must run before WriteData when no length is cached yet.
        if (!this.cachedContentLength.HasValue)
            this.cachedContentLength = (ushort)(4 + this.ComputeDataLength());

        this.WriteData(packetStream);
    }

    /// <summary>
    /// Creates an extension by the given type
    /// </summary>
    /// <param name="extensionType">Type of the extension.</param>
    /// <param name="data">The extension data.</param>
    /// <param name="messageType">Type of the message.</param>
    /// <returns>correct instance of an extension type</returns>
    public static HandshakeExtension CreateExtension(ExtensionType extensionType, ByteSegment<byte> data, HandshakeType2 messageType)
    {
        switch (extensionType)
        {
            case ExtensionType.ServerName:
                return new ServerNameListExtension(data, messageType);
            case ExtensionType.StatusRequest:
                return new StatusRequestExtension(data, messageType);
            case ExtensionType.SupportedGroups:
                return new SupportedGroups2(data, messageType);
            case ExtensionType.SignatureAlgorithms:
                return new SignatureAlgorithmsExtension(extensionType, data, messageType);
            case ExtensionType.ApplicationLayerProtocolNegotiation:
                return new AlpnExtension(data, messageType);
            case ExtensionType.Padding:
                return new PaddingExtension(data, messageType);
            case ExtensionType.CertificateAuthorities:
                return new CertificateAuthoritiesExtension(data, messageType);
            case ExtensionType.Cookie:
                return new CookieExtension(data, messageType);
            case ExtensionType.EarlyData:
                return new EarlyDataExtension(data, messageType);
            case ExtensionType.KeyShare:
                // Client key shares hold a list of entries, while a server key share of at most 4
                // bytes can only carry a selected group for a HelloRetryRequest rather than a full
                // entry.
                if (messageType == HandshakeType2.ClientHello)
                    return new KeyShareExtension(data, messageType);
                if (data.Length <= 4)
                    return new HelloRetryKeyShare(data, messageType);
                return new ServerKeyShare(data, messageType);
            case ExtensionType.PostHandshakeAuth:
                return new EmptyExtension(data, messageType);
            case ExtensionType.PreSharedKey:
                return new PreSharedKeyExtension(data, messageType);
            case ExtensionType.PskKeyExchangeModes:
                return new PskKeyExchangeModesExtension(data, messageType);
            case ExtensionType.SupportedVersions:
                return new SupportedVersionsExtension(data, messageType);
            case ExtensionType.SignatureAlgorithmsCert:
                return new SignatureAlgorithmsExtension(extensionType, data, messageType);
            default:
                return new UnknownExtension(extensionType, data, messageType);
        }
    }
}
