/*
 * Represents a CertificateRequest handshake message made of a request-context byte segment and an
 * extension collection. It implements IExtensionCollection itself by forwarding each member to
 * that inner collection after EnsureNotDisposed. The body length is 1 + context length + 2 + the
 * collection's encoded length, so an empty context with 10 bytes of extensions gives 13. Dispose
 * releases the inner collection at most once, then hands on to the base class.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Zpráva handshake s požadavkem na certifikát.
/// </summary>
internal class CertificateRequestMessage2 : HandshakeMessage3, IExtensionCollection, IDisposable
{
    public const string MessageName = "CertificateRequest";

    [SensitiveData]
    private ByteSegment<byte> _requestContext;

    private IExtensionCollection _extensions;

    public CertificateRequestMessage2(MessageHeader header, ByteSegment<byte> requestContext, IExtensionCollection extensions) : base(header)
    {
        // Extensions are required, because every collection member of this class forwards to them.
        // The header check that follows matches the one in the other message constructors.
        if (extensions == null)
            throw new ArgumentNullException(nameof(extensions));
        if (header != null && header.MessageType != HandshakeType2.CertificateRequest)
            throw new ArgumentException("header");

        _requestContext = requestContext;
        _extensions = extensions;
    }

    public CertificateRequestMessage2(ByteSegment<byte> requestContext, IExtensionCollection extensions) : this((MessageHeader)null, requestContext, extensions)
    {
    }

    public ByteSegment<byte> RequestContext
    {
        get
        {
            EnsureNotDisposed();
            return _requestContext;
        }
    }

    public IEnumerable<HandshakeExtension> Extensions
    {
        get
        {
            EnsureNotDisposed();
            return _extensions.Extensions;
        }
    }

    public Optional<HandshakeExtension> Last
    {
        get
        {
            EnsureNotDisposed();
            return _extensions.Last;
        }
    }

    public int ExtensionCount
    {
        get
        {
            EnsureNotDisposed();
            return _extensions.ExtensionCount;
        }
    }

    public Optional<HandshakeExtension> Find(ExtensionType extensionType)
    {
        EnsureNotDisposed();
        return _extensions.Find(extensionType);
    }

    public int GetEncodedLength()
    {
        EnsureNotDisposed();
        return _extensions.GetEncodedLength();
    }

    public bool Contains(ExtensionType extensionType)
    {
        EnsureNotDisposed();
        return _extensions.Contains(extensionType);
    }

    /// <summary>
    /// Replace and InvalidateLength act on the inner collection object the constructor received, so
    /// any other holder of that reference sees the change too.
    /// </summary>
    public void Replace(HandshakeExtension extension)
    {
        EnsureNotDisposed();
        _extensions.Replace(extension);
    }

    public void InvalidateLength()
    {
        EnsureNotDisposed();
        _extensions.InvalidateLength();
    }

    /// <summary>
    /// True when the context holds at least one byte; an empty segment counts as no context.
    /// </summary>
    public bool HasContext()
    {
        EnsureNotDisposed();
        return !_requestContext.IsEmpty;
    }

    /// <inheritdoc />
    public override string GetName()
    {
        EnsureNotDisposed();
        return MessageName;
    }

    public override string ToString()
    {
        // Checks disposal itself before handing this message to the writer.
        EnsureNotDisposed();
        return HandshakeMessageWriter.SerializeCertificateRequest(this, new CodeWriter()).ToString();
    }

    /// <inheritdoc />
    protected override Tls13Result<NextState> Accept(Certificate2 visitor) => visitor.ProcessMessage(this);

    /// <inheritdoc />
    protected override int GetBodyLength() => 1 + RequestContext.Length + 2 + GetEncodedLength();

    /// <inheritdoc />
    protected override HandshakeType2 GetMessageType() => HandshakeType2.CertificateRequest;

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The field is read first. CompareExchange then sets it to null only if it still holds
            // that value, and it returns the old reference. Only a caller that gets non-null back
            // disposes, so repeated or concurrent Dispose calls dispose the collection at most
            // once.
            IExtensionCollection extensions = _extensions;
            if (extensions != null && Interlocked.CompareExchange(ref _extensions, null, extensions) != null)
                extensions.Dispose();
        }

        // Runs on both the disposing and non-disposing paths, so the base class always gets its
        // own cleanup call.
        base.Dispose(disposing);
    }
}
