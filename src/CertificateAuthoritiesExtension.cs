/*
 * Holds a list of distinguished names as a TLS extension, either parsed from raw bytes in one
 * constructor or taken as a ready list in the other. ComputeDataLength encodes every name and
 * caches the lengths and bytes that WriteData writes, so it must run first. Equality, hashing and
 * ToString all go through GetContent, which joins the names with semicolons.
 */
using System;

using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class CertificateAuthoritiesExtension : HandshakeExtension, IEquatable<CertificateAuthoritiesExtension>
{
    [SensitiveData] private static readonly Func<IBinaryReader, DistinguishedName> ReadAuthorityFunc = ReadAuthority;

    [SensitiveData] private ByteSegment<DistinguishedName> _authorities;
    private byte[][] _encodedAuthorities;
    private ushort _authoritiesLength;
    private ushort _rawLength;

    public CertificateAuthoritiesExtension(ByteSegment<byte> raw, HandshakeType2 mode)
        : base(ExtensionType.CertificateAuthorities, raw, mode) => Parse();

    public CertificateAuthoritiesExtension(ByteSegment<DistinguishedName> authorities, HandshakeType2 mode)
        : base(ExtensionType.CertificateAuthorities, mode)
    {
        if (authorities.otz)
        {
            throw new ArgumentException(nameof(authorities));
        }

        _authorities = authorities;
    }

    public ByteSegment<DistinguishedName> Authorities => _authorities;

    private void Parse()
    {
        using (IBinaryReader reader = BufferPool2.Shared.Rent(Data))
        {
            ushort rawLength = reader.hqx();

            // The smallest valid data is one name of a single byte: a 2-byte entry length plus 1
            // gives 3 for the list, and the 2-byte list length brings it to 5.
            if (rawLength < 5 || rawLength > ushort.MaxValue)
            {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }

            ushort listLength = reader.hqx();

            if (listLength < 3 || listLength > ushort.MaxValue)
            {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }

            _authorities = ReaderExtensions.ReadList<DistinguishedName>(reader, ReadAuthorityFunc, listLength);

            // Bytes after the list throw, so the declared list length must match the data exactly.
            if (!ReaderExtensions.IsAtEnd(reader))
            {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
        }
    }

    public bool Equals(CertificateAuthoritiesExtension? other) => GetContent().Equals(other.GetContent());

    public override string ToString() => GetContent();

    public override bool Equals(object? obj) =>
        (obj != null) && (obj is CertificateAuthoritiesExtension && Equals((CertificateAuthoritiesExtension)obj));

    public override int GetHashCode() => GetContent().GetHashCode();

    protected override ushort ComputeDataLength()
    {
        _encodedAuthorities = new byte[Authorities.otu][];
        int length = 0;

        for (int i = 0; i < _authorities.ylo; i++)
        {
            byte[] authority = _authorities[i].dfy();
            _encodedAuthorities[i] = authority;
            // Each authority costs its dfy() encoding plus a 2-byte length: encodings of 10 and 20
            // bytes give 12 + 22 = 34 for the list and 36 for the data.
            length += authority.Length + 2;
        }

        _authoritiesLength = (ushort)length;
        _rawLength = (ushort)(_authoritiesLength + 2);

        return _rawLength;
    }

    /// <summary>
    /// Writes the data length, the list length, then each cached encoding after its 2-byte length,
    /// all taken from the last ComputeDataLength call.
    /// </summary>
    protected override void WriteData(PacketWriter writer)
    {
        writer.hpm(_rawLength);
        writer.hpm(_authoritiesLength);

        foreach (byte[] authority in _encodedAuthorities)
        {
            writer.hpm((ushort)authority.Length);
            writer.hpy(authority);
        }
    }

    private static DistinguishedName ReadAuthority(IBinaryReader src)
    {
        // Each entry is a ushort length of at least 1, followed by the DistinguishedName built
        // from hqo(length).
        ushort length = src.hqx();

        if (length < 1 || length > ushort.MaxValue)
        {
            throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
        }

        return new DistinguishedName(src.hqo(length));
    }

    private string GetContent()
    {
        string content = string.Empty;
        ByteSegment<DistinguishedName>.ReadOnlyViewCursor enumerator = Authorities.ogi();

        try
        {
            while (enumerator.MoveNext())
            {
                DistinguishedName authority = enumerator.Current;
                // The first name starts the text and later ones follow a semicolon; an empty list
                // gives an empty string.
                content = content.Equals(string.Empty) ? authority.ToString() : content + ";" + authority;
            }
        }
        finally
        {
            enumerator.Dispose();
        }

        return content;
    }
}
