/*
 * Holds one certificate entry: a type, either certificate data or a subject public key info, and
 * an extension collection. The constructor checks that the payload matching the type is present,
 * GetCertificateBytes returns that payload, and the extension members forward to the held
 * collection. Dispose detaches the collection and disposes it at most once.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal struct CertificateEntry : IEquatable<CertificateEntry>, IExtensionCollection, IDisposable
{
    public const string EntryName = "CertificateEntry";
    [SensitiveData] private CertificateType _type;

    [SensitiveData] private ByteSegment<byte> _subjectPublicKeyInfo;

    [SensitiveData] private ByteSegment<byte> _certificateData;

    [SensitiveData] private IExtensionCollection _extensions;

    public CertificateEntry(CertificateType type, ByteSegment<byte> subjectPublicKeyInfo, ByteSegment<byte> certificateData, IExtensionCollection extensions)
    {
        this = default;

        // The default type requires certificate data and yxm requires a subject public key info;
        // any other type throws ArgumentException.
        if (type == default(CertificateType))
        {
            if (certificateData.otz)
            {
                throw new ArgumentNullException("certData");
            }
        }
        else if (type == CertificateType.yxm)
        {
            if (subjectPublicKeyInfo.otz)
            {
                throw new ArgumentNullException("asn1SubjectPublicKeyInfo");
            }
        }
        else
        {
            throw new ArgumentException(nameof(type));
        }

        _type = type;
        _subjectPublicKeyInfo = subjectPublicKeyInfo;
        _certificateData = certificateData;
        _extensions = extensions;
    }

    public CertificateType Type => _type;

    public ByteSegment<byte> SubjectPublicKeyInfo => _subjectPublicKeyInfo;

    public ByteSegment<byte> CertificateData => _certificateData;

    public ByteSegment<byte> GetCertificateBytes()
    {
        // Given the constructor's checks, a non-default type is yxm, so the key info is the
        // payload.
        if (Type != default(CertificateType))
        {
            return SubjectPublicKeyInfo;
        }

        return CertificateData;
    }

    public IEnumerable<HandshakeExtension> Extensions => _extensions.Extensions;

    public Optional<HandshakeExtension> Last => _extensions.Last;

    public int ExtensionCount => _extensions.ExtensionCount;

    public IExtensionCollection ExtensionSet => _extensions;

    public Optional<HandshakeExtension> Find(ExtensionType type) => ExtensionSet.Find(type);

    public int GetEncodedLength() => ExtensionSet.GetEncodedLength();

    public bool Contains(ExtensionType src) => ExtensionSet.Contains(src);

    public void Replace(HandshakeExtension srl) => _extensions.Replace(srl);

    public void InvalidateLength() => _extensions.InvalidateLength();

    public bool Equals(CertificateEntry other)
    {
        if (Type != other.Type)
        {
            return false;
        }

        if (!SubjectPublicKeyInfo.Equals(other.SubjectPublicKeyInfo))
        {
            return false;
        }

        if (!CertificateData.Equals(other.CertificateData))
        {
            return false;
        }

        return Extensions.Equals(other.Extensions);
    }

    public override bool Equals(object obj) => obj is CertificateEntry other && Equals(other);

    /// <summary>
    /// Combines type, both byte segments and the extension sequence, multiplying by 397 between
    /// steps.
    /// </summary>
    public override int GetHashCode() =>
        (((((byte)Type * 397) ^ SubjectPublicKeyInfo.GetHashCode()) * 397) ^ CertificateData.GetHashCode()) * 397 ^ Extensions.GetHashCode();

    /// <summary>
    /// The text comes from HandshakeMessageWriter.SerializeCertificateEntry writing into a fresh
    /// CodeWriter.
    /// </summary>
    public override string ToString() => HandshakeMessageWriter.SerializeCertificateEntry(this, new CodeWriter()).ToString();

    public void Dispose()
    {
        IExtensionCollection tmp = _extensions;

        if (tmp == null)
        {
            return;
        }

        // CompareExchange nulls the field only if it still holds tmp and returns the prior value;
        // a null result means another call already detached it, so racing Dispose calls dispose
        // the collection once.
        if (Interlocked.CompareExchange(ref _extensions, null, tmp) != null)
        {
            tmp.Dispose();
        }
    }
}
