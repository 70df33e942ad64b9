/*
 * Represents a TLS ClientHello handshake message as a mutable object that wraps an extension
 * collection it owns and disposes. Most IExtensionCollection members check for disposal and then
 * forward to that collection. GetBodyLength adds the fixed fields to the collection's encoded
 * length, which lets the base class build a header lazily. A pre-shared-key extension can be held
 * apart from the collection, together with a truncated payload supplied by the caller, until
 * WithPreSharedKeyExtension moves it in. WithSynteticTranscriptHash and WithPadding reshape the
 * message: the first replaces Payload on this object with a hash-based payload, and the second
 * usually returns a new message with padding added.
 */
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using System.Collections.Generic;
using System.Linq;

internal class ClientHelloMessage2 : HandshakeMessage3, IExtensionCollection
{
    public const string ClientHelloLabel = "ClientHello";
    private const string NotTruncatedMessage = "ClientHello is not truncated message.";
    private const string NoTruncatedVersion = "Syntetic ClientHello does not have truncated (-PresharedKey.Binders) version.";
    public static readonly byte[] ZeroByteBuffer = new byte[] { 0x00 };

    [SensitiveData]
    private ByteSegment<byte> legacyCompressionMethods;
    [SensitiveData]
    private ByteSegment<byte> sessionId;
    [SensitiveData]
    private ProtocolVersion3 legacyVersion;
    [SensitiveData]
    private ByteSegment<byte> random;
    [SensitiveData]
    private ByteSegment<ushort> cipherSuite;
    /// <summary>
    /// Empty until WithSynteticTranscriptHash fills it; while it is non-empty, Payload returns it
    /// instead of the base payload and HasCookie is true.
    /// </summary>
    private ByteSegment<byte> syntheticPayload;
    /// <summary>
    /// Used only while a detached PSK extension is held: the TruncatedBinders setter stores it and
    /// the getter returns it as stored.
    /// </summary>
    private ByteSegment<byte> truncatedPayload;
    /// <summary>
    /// PSK extension kept outside the collection; while it is set, HasPreSharedKeyExtension is true
    /// and EndsWithPreSharedKey is false, whatever the collection's last entry is.
    /// </summary>
    private Optional<PreSharedKeyExtension> preSharedKeyExtension;
    /// <summary>
    /// Owned collection; Dispose sets it to null once and disposes the previous value.
    /// </summary>
    private IExtensionCollection extensions;

    public ClientHelloMessage2(MessageHeader header, ProtocolVersion3 legacyVersion, ByteSegment<byte> random, ByteSegment<byte> sessionId, ByteSegment<ushort> cipherSuite, ByteSegment<byte> legacyCompressionMethods, IExtensionCollection extensions)
        : this(header, legacyVersion, random, sessionId, cipherSuite, legacyCompressionMethods, extensions, Optional<PreSharedKeyExtension>.None)
    { }

    /// <summary>
    /// The other three constructors chain to this one. A null header is allowed, and the base class
    /// then builds one from GetMessageType and GetBodyLength on first access; a supplied header
    /// must carry the ClientHello type. Random and cipherSuite must be non-empty, while sessionId
    /// and the compression methods may be empty.
    /// </summary>
    public ClientHelloMessage2(MessageHeader header, ProtocolVersion3 legacyVersion, ByteSegment<byte> random, ByteSegment<byte> sessionId, ByteSegment<ushort> cipherSuite, ByteSegment<byte> legacyCompressionMethods, IExtensionCollection extensions, Optional<PreSharedKeyExtension> preSharedKeyExtension)
        : base(header)
    {
        if (!(extensions is object))
            throw new System.ArgumentNullException("extensions");

        if (header is object)
        {
            if (header.MessageType != HandshakeType2.ClientHello)
                throw new System.ArgumentException("header");
        }

        if (random.IsEmpty)
            throw new System.ArgumentException("random");

        if (cipherSuite.IsEmpty)
            throw new System.ArgumentException("cipherSuite");

        this.random = random;
        this.sessionId = sessionId;
        this.legacyCompressionMethods = legacyCompressionMethods;
        syntheticPayload = ByteSegment<byte>.Empty;
        truncatedPayload = ByteSegment<byte>.Empty;
        this.legacyVersion = legacyVersion;
        this.cipherSuite = cipherSuite;
        this.preSharedKeyExtension = preSharedKeyExtension;
        this.extensions = extensions;
    }

    public ClientHelloMessage2(ProtocolVersion3 legacyVersion, ByteSegment<byte> random, ByteSegment<byte> sessionId, ByteSegment<ushort> cipherSuite, ByteSegment<byte> legacyCompressionMethods, IExtensionCollection extensions)
        : this(null, legacyVersion, random, sessionId, cipherSuite, legacyCompressionMethods, extensions, Optional<PreSharedKeyExtension>.None)
    { }

    public ClientHelloMessage2(ProtocolVersion3 legacyVersion, ByteSegment<byte> random, ByteSegment<byte> sessionId, ByteSegment<ushort> cipherSuite, ByteSegment<byte> legacyCompressionMethods, IExtensionCollection extensions, Optional<PreSharedKeyExtension> preSharedKeyExtension)
        : this(null, legacyVersion, random, sessionId, cipherSuite, legacyCompressionMethods, extensions, preSharedKeyExtension)
    { }

    public ProtocolVersion3 LegacyVersion { get { EnsureNotDisposed(); return legacyVersion; } }
    public ByteSegment<byte> Random { get { EnsureNotDisposed(); return random; } }
    public ByteSegment<byte> SessionId { get { EnsureNotDisposed(); return sessionId; } }
    public ByteSegment<ushort> CipherSuite { get { EnsureNotDisposed(); return cipherSuite; } }
    public ByteSegment<byte> LegacyCompressionMethods { get { EnsureNotDisposed(); return legacyCompressionMethods; } }
    public IEnumerable<HandshakeExtension> Extensions { get { EnsureNotDisposed(); return extensions.Extensions; } }
    public Optional<HandshakeExtension> Last { get { EnsureNotDisposed(); return extensions.Last; } }
    public int ExtensionCount { get { EnsureNotDisposed(); return extensions.ExtensionCount; } }
    public Optional<HandshakeExtension> Find(ExtensionType extensionType) { EnsureNotDisposed(); return extensions.Find(extensionType); }
    public int GetEncodedLength() { EnsureNotDisposed(); return extensions.GetEncodedLength(); }
    public bool Contains(ExtensionType extensionType) { EnsureNotDisposed(); return extensions.Contains(extensionType); }
    public void Replace(HandshakeExtension extension) { EnsureNotDisposed(); extensions.Replace(extension); }
    public void InvalidateLength() { EnsureNotDisposed(); extensions.InvalidateLength(); }
    public bool HasCookie { get { return !syntheticPayload.IsEmpty; } }

    public override ByteSegment<byte> Payload
    {
        get
        {
            EnsureNotDisposed();
            // After WithSynteticTranscriptHash this returns the synthetic payload; RawPayload
            // itself keeps the original bytes.
            return !syntheticPayload.IsEmpty ? syntheticPayload : base.Payload;
        }
    }

    /// <summary>
    /// Returns the payload with the PSK binders cut off, in the cases the getter allows; the setter
    /// accepts a value only while a detached PSK extension is held.
    /// </summary>
    public ByteSegment<byte> TruncatedBinders
    {
        get
        {
            EnsureNotDisposed();
            // A synthetic payload has no truncated form, so the getter throws once one exists.
            if (HasCookie)
                throw new System.InvalidOperationException(NoTruncatedVersion);

            if (HasPreSharedKeyExtension)
                return truncatedPayload;

            // Without a detached PSK, the collection's last extension must be the PSK one, because
            // its binders are cut from the end of the payload.
            if (!EndsWithPreSharedKey)
                throw new System.InvalidOperationException(NoTruncatedVersion);

            int binderLength;
            ByteSegment<byte> payload;
            ByteSegment<byte> truncated;

            // Example: a 300-byte payload whose PSK extension reports 35 binder bytes yields its
            // first 265 bytes.
            binderLength = extensions.Last.GetValue().AsType<PreSharedKeyExtension>().GetBinderLength();
            payload = this.Payload;
            truncated = payload.Slice(0, (payload.Length - binderLength));

            return (truncated);
        }
        set
        {
            EnsureNotDisposed();
            if (!HasPreSharedKeyExtension)
                throw new System.InvalidOperationException(NotTruncatedMessage);
            truncatedPayload = value;
        }
    }

    public bool HasPreSharedKeyExtension
    {
        get
        {
            EnsureNotDisposed();
            return preSharedKeyExtension.HasValue;
        }
    }

    public Optional<PreSharedKeyExtension> PreSharedKeyExtension
    {
        get
        {
            EnsureNotDisposed();
            return preSharedKeyExtension;
        }
    }

    public bool EndsWithPreSharedKey
    {
        get
        {
            EnsureNotDisposed();
            // A detached PSK short-circuits to false; otherwise the result comes from the
            // collection's last extension.
            return HasPreSharedKeyExtension ? false : extensions.Last.GetValue().ExtensionType == ExtensionType.PreSharedKey;
        }
    }

    /// <summary>
    /// Builds the replacement payload from the message_hash type byte, the hash size written as a
    /// UInt24, and the hash of RawPayload; with SHA-256 that is 1 + 3 + 32 = 36 bytes. It changes
    /// this message and returns it, and from then on HasCookie is true and TruncatedBinders throws.
    /// </summary>
    public virtual ClientHelloMessage2 WithSynteticTranscriptHash(Rebex.Security.Cryptography.HashingAlgorithm hashingAlgorithm)
    {
        int hashingAlgorithmHashSize;
        byte[] hashTruncatedClientHello;

        if (!(hashingAlgorithm is object))
            throw new System.ArgumentNullException("hashingAlgorithm");

        using (PacketWriter writer = BufferPool2.SharedPool.Rent())
        {
            writer.WriteByte(254); // message_hash
            hashingAlgorithmHashSize = Rebex.Security.Cryptography.HashingAlgorithm.GetHashByteSize(hashingAlgorithm.Algorithm).Value;
            // Hashes RawPayload rather than Payload, so a second call hashes the original bytes,
            // not the earlier synthetic payload.
            hashTruncatedClientHello = hashingAlgorithm.ComputeHash(this.RawPayload.ToArray());

            SegmentExtensions2.WriteFields(writer, (UInt24)hashingAlgorithmHashSize);
            SegmentExtensions2.WriteSegment(writer, (ByteSegment<byte>)hashTruncatedClientHello);
            syntheticPayload = writer.ToSegment();
        }

        return this;
    }

    /// <summary>
    /// Moves a detached PSK extension into the collection: the given full extension is passed to
    /// the collection's Replace and the detached one is dropped, so TruncatedBinders then works
    /// from the payload end. It throws if nothing is detached or if the argument IsSelected.
    /// </summary>
    public virtual ClientHelloMessage2 WithPreSharedKeyExtension(PreSharedKeyExtension fullPresharedKeyExtension)
    {
        EnsureNotDisposed();
        if (!HasPreSharedKeyExtension)
            throw new System.InvalidOperationException(NotTruncatedMessage);

        if (fullPresharedKeyExtension.IsSelected)
            throw new System.ArgumentException("fullPresharedKeyExtension");

        extensions.Replace(fullPresharedKeyExtension);
        preSharedKeyExtension = Optional<PreSharedKeyExtension>.None;

        return this;
    }

    public override string GetName()
    {
        EnsureNotDisposed();
        return ClientHelloLabel;
    }

    public override string ToString()
    {
        EnsureNotDisposed();
        return HandshakeMessageWriter.SerializeClientHello(this, new CodeWriter()).ToString();
    }

    /// <summary>
    /// Without a SupportedVersions extension the legacy version is reported, except that a legacy
    /// value of 0x0304 is reported as Tls12. With the extension, the first listed version is
    /// returned only when it is a request and none of its versions is Unknown; otherwise the result
    /// is None.
    /// </summary>
    public override Optional<ProtocolVersion3> GetSupportedVersions()
    {
        var supportedVersions = Find(ExtensionType.SupportedVersions);
        if (supportedVersions.IsNone)
            return (ushort)legacyVersion == 0x0304 ? (Optional<ProtocolVersion3>)ProtocolVersion3.Tls12 : legacyVersion;

        var extension = supportedVersions.GetValue().AsType<SupportedVersionsExtension>();
        if (extension.IsRequest && !extension.Versions.Any(version => version == ProtocolVersion3.Unknown))
            return extension.Versions[0];

        return Optional<ProtocolVersion3>.None;
    }

    /// <summary>
    /// Grows the encoded message, header included, to targetLength bytes. Example: a targetLength
    /// of 512 with a 400-byte body gives a currentLength of 404 and a padding length of 108.
    /// Targets of 4 or less, or targets no larger than the current length, return this unchanged.
    /// </summary>
    public ClientHelloMessage2 WithPadding(int targetLength)
    {
        if (targetLength > 4)
        {
            int currentLength = 4 + GetBodyLength();

            if (currentLength < targetLength)
            {
                int paddingLength = targetLength - currentLength;

                var existingPadding = Find(ExtensionType.Padding);
                // An existing padding extension is given the computed length where it stands and
                // the collection's length is invalidated, so this path changes and returns this
                // message rather than building a new one.
                if (existingPadding.HasValue)
                {
                    existingPadding.GetValue().AsType<PaddingExtension>().SetPaddingLength((ushort)paddingLength);
                    InvalidateLength();
                    return this;
                }

                // The rented collection is owned by the new message and disposed with it; this
                // message keeps its own collection unchanged.
                var collection = global::ExtensionCollection.Rent();
                PaddingExtension padding = new((ushort)paddingLength, HandshakeType2.ClientHello);

                // When the list ends with the PSK extension, padding goes in just before it so
                // that PSK stays last; otherwise padding is appended after the loop.
                bool endsWithPsk = Last.HasValue && Last.GetValue().ExtensionType == ExtensionType.PreSharedKey;
                bool isInserted = false;

                IEnumerator<HandshakeExtension> enumerator = Extensions.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        var extension = enumerator.Current;
                        if (endsWithPsk && extension.ExtensionType == ExtensionType.PreSharedKey)
                        {
                            collection.Add2(padding);
                            isInserted = true;
                        }
                        collection.Add2(extension);
                    }
                }
                finally
                {
                    if (enumerator is object)
                        enumerator.Dispose();
                }

                if (!isInserted)
                    collection.Add2(padding);

                // Builds a new message whose header is made from its own length, keeping a
                // detached PSK extension.
                return new ClientHelloMessage2(LegacyVersion, Random, SessionId, CipherSuite, LegacyCompressionMethods, collection, preSharedKeyExtension);
            }
        }

        return this;
    }

    protected override Tls13Result<NextState> Accept(Certificate2 connectionState)
    {
        return connectionState.ProcessMessage(this);
    }

    protected override int GetBodyLength()
    {
        // Sums the fields in wire order: 2 for legacy_version, 32 for random, a 1-byte length plus
        // the session id, a 2-byte length plus 2 bytes per cipher suite, a 1-byte length plus the
        // compression methods, and a 2-byte length plus the encoded extensions. Example: a 32-byte
        // session id, 3 suites, 1 method and 100 extension bytes give 179.
        return 2 + 32 + 1 + SessionId.Length    // legacy_session_id
            + 2 + CipherSuite.Length * 2
            + 1 + LegacyCompressionMethods.Length          // legacy_compression_methods
            + 2 + GetEncodedLength();           // extensions
    }

    protected override HandshakeType2 GetMessageType()
    {
        return HandshakeType2.ClientHello;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            IExtensionCollection current = extensions;

            if (current is object)
            {
                // CompareExchange sets the field to null and returns its previous value, so only
                // the call that saw it non-null disposes the collection, even if Dispose runs
                // twice or concurrently.
                if (System.Threading.Interlocked.CompareExchange(ref this.extensions, null, current) != null)
                    current.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
