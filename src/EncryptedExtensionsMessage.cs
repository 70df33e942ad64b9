/*
 * Represents the EncryptedExtensions handshake message as a thin owner of an extension collection.
 * Each IExtensionCollection member checks that the message is not disposed and forwards to the
 * collection. GetBodyLength adds the 2-byte list length to the collection's encoded length, and
 * Dispose releases the collection once.
 */
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using System.Collections.Generic;

internal class EncryptedExtensionsMessage : HandshakeMessage3, IExtensionCollection
{
    public const string EncryptedExtensionsLabel = "EncryptedExtensions";

    private IExtensionCollection extensions;

    /// <summary>
    /// A null header is allowed and is then built lazily by the base class; a supplied header must
    /// carry the EncryptedExtensions type, and a null collection throws.
    /// </summary>
    public EncryptedExtensionsMessage(MessageHeader header, IExtensionCollection extensions)
        : base(header)
    {
        if (!(extensions is object))
            throw new System.ArgumentNullException("extensions");

        if (header is object)
        {
            if (header.MessageType != HandshakeType2.EncryptedExtensions)
                throw new System.ArgumentException("header");
        }

        this.extensions = extensions;
    }

    public EncryptedExtensionsMessage(IExtensionCollection extensions)
        : this(null, extensions)
    { }

    public IEnumerable<HandshakeExtension> Extensions
    {
        get
        {
            EnsureNotDisposed();
            return extensions.Extensions;
        }
    }

    public Optional<HandshakeExtension> Last
    {
        get
        {
            EnsureNotDisposed();
            return extensions.Last;
        }
    }

    public int ExtensionCount
    {
        get
        {
            EnsureNotDisposed();
            return extensions.ExtensionCount;
        }
    }

    public Optional<HandshakeExtension> Find(ExtensionType extensionType)
    {
        EnsureNotDisposed();
        return extensions.Find(extensionType);
    }

    public int GetEncodedLength()
    {
        EnsureNotDisposed();
        return extensions.GetEncodedLength();
    }

    public bool Contains(ExtensionType extensionType)
    {
        EnsureNotDisposed();
        return extensions.Contains(extensionType);
    }

    public void Replace(HandshakeExtension extension)
    {
        EnsureNotDisposed();
        extensions.Replace(extension);
    }

    public void InvalidateLength()
    {
        EnsureNotDisposed();
        // Forwards to the collection; a header the base class has already built keeps the body
        // length it was created with.
        extensions.InvalidateLength();
    }

    public override string GetName()
    {
        EnsureNotDisposed();
        return EncryptedExtensionsLabel;
    }

    public override string ToString()
    {
        EnsureNotDisposed();
        return HandshakeMessageWriter.SerializeEncryptedExtensions(this, new CodeWriter()).ToString();
    }

    protected override Tls13Result<NextState> Accept(Certificate2 connectionState)
    {
        return connectionState.ProcessMessage(this);
    }

    protected override int GetBodyLength()
    {
        // Example: 40 bytes of encoded extensions give a 42-byte body.
        return 2 + GetEncodedLength();
    }

    protected override HandshakeType2 GetMessageType()
    {
        return HandshakeType2.EncryptedExtensions;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            IExtensionCollection current = extensions;

            if (current is object)
            {
                // Only the call that swaps a non-null field to null disposes the collection, so
                // repeated or concurrent disposal releases it once.
                if (System.Threading.Interlocked.CompareExchange(ref this.extensions, null, current) != null)
                    current.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
