/*
 * Models the TLS server_name extension as a list of ServerName2 entries, either given by the
 * caller or parsed from raw extension bytes. Parsing reads a two-byte extension length, where zero
 * means an empty list. Next comes a two-byte list length, which together with the four prefix
 * bytes must cover the whole data. Each entry is a type byte, a two-byte length and the host name
 * text. Only the default name type is accepted, and leftover bytes fail the parse.
 * ComputeDataLength caches the list and content lengths that WriteData writes, so it must be
 * called first.
 */
using System;
using System.Linq;
using System.Text;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class ServerNameListExtension : HandshakeExtension, IEquatable<ServerNameListExtension>
{
    [SensitiveData]
    private OneOrMany<ServerName2> _serverNames;
    private ushort _serverNameListLength;
    private ushort _ContentLength;

    public ServerNameListExtension(OneOrMany<ServerName2> serverNames, HandshakeType2 destinationHandshakeType) : base(ExtensionType.ServerName, destinationHandshakeType)
    {
        // Every entry must be valid, so the string conversion in WriteData does not throw later.
        // An empty list passes this check.
        using (var enumerator = serverNames.CreateEnumerator())
        {
            while (enumerator.MoveNext())
            {
                if (!enumerator.Current.IsValid)
                    throw new ArgumentException("Host name must be valid.");
            }
        }

        _serverNames = serverNames;
    }

    public ServerNameListExtension(ByteSegment<byte> rawValue, HandshakeType2 destinationHandshakeType)
        : base(ExtensionType.ServerName, rawValue, destinationHandshakeType)
    {
        FromRawValue();
    }

    public OneOrMany<ServerName2> ServerNames => _serverNames;

    public bool IsEmptyNameList() => ServerNames.IsEmpty;

    public bool HasUniqueNameTypes
    {
        get
        {
            for (;;)
            {
                // Zero or one name cannot contain a duplicate. For longer lists, any name type
                // shared by more than one entry makes the result false.
                if (ServerNames.IsSingle)
                    break;

                foreach (var group in
                    from serverName in ServerNames
                    group serverName by serverName.NameType
                    into g
                    where (g.Count() > 1)
                    select g)
                {
                    return false;
                }

                return true;
            }

            return true;
        }
    }

    private void FromRawValue()
    {
        using var reader = BufferPool2.Shared.Rent(Data);
        var extensionLength = reader.ReadUInt16();
        if (extensionLength == 0)
        {
            // A zero length stands for an empty name list, and WriteData writes it back as a bare
            // 00 00.
            _serverNames = (OneOrMany<ServerName2>)ByteSegment<ServerName2>.Empty;
            return;
        }

        // The smallest non-empty list holds one entry of four bytes: a type byte, a two-byte
        // length and a one-character name.
        if (extensionLength < 1 + 2 + 1)
            throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

        int serverNameListLength = reader.ReadUInt16();
        for (;;)
        {
            if (serverNameListLength < 1)
                break;

            if (serverNameListLength > ushort.MaxValue)
                break;

            // Example: a list length of 14 needs 18 bytes of data, with two bytes for the
            // extension length and two for the list length ahead of the list.
            var readerEnd = 4 + serverNameListLength;
            if (readerEnd != Data.Length)
                break;

            _serverNames = (OneOrMany<ServerName2>)ReaderExtensions.ReadList(reader, ReadServerNameFunc, serverNameListLength);
            if (!ReaderExtensions.IsAtEnd(reader))
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

            return;
        }

        throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
    }

    static ServerName2 ReadServerName(IBinaryReader reader)
    {
        var nameType = (ConnectionMode)reader.ReadByte();
        // A non-default name type is a semantic error, kept apart from the syntax errors raised
        // for malformed lengths.
        if (!TlsHelpers.IsDefaultMode(nameType))
            throw new Tls13SemanticException("Unsupported SNI name type.");

        int hostNameLength = reader.ReadUInt16();
        for (;;)
        {
            // A zero host name length is rejected, which matches the constructor's refusal of
            // empty names.
            if (hostNameLength < 1)
                break;

            if (hostNameLength > ushort.MaxValue)
                break;

            return new ServerName2(ReaderExtensions.ReadString(reader, hostNameLength), nameType);
        }

        throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
    }

    public bool Equals(ServerNameListExtension other) => _serverNames.Equals(other._serverNames);

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        return obj is ServerNameListExtension && Equals((ServerNameListExtension) obj);
    }

    public override int GetHashCode() => _serverNames.GetHashCode();

    protected override ushort ComputeDataLength()
    {
        if (_serverNames.IsEmpty)
            return 0;

        // Each entry adds a type byte, a two-byte length and its characters. Example: one
        // 11-character name gives a list length of 14 and a content length of 16.
        int serverNameListLength;
        if (!ServerNames.IsSingle)
            serverNameListLength = ServerNames.Items.Aggregate(0, (current, serverName) => current + 1 + 2 + serverName.Length);
        else
            serverNameListLength = 1 + 2 + ServerNames.SingleItem.Length;

        _serverNameListLength = (ushort)serverNameListLength;

        return _ContentLength = (ushort) (_serverNameListLength + 2);
    }

    protected override void WriteData(PacketWriter writer)
    {
        writer.WriteUInt16(_ContentLength);
        // For an empty list, output stops after the zero length.
        if (_ContentLength == 0)
            return;

        writer.WriteUInt16(_serverNameListLength);
        using (var enumerator = _serverNames.CreateEnumerator())
        {
            while (enumerator.MoveNext())
            {
                var serverName = enumerator.Current;
                writer.WriteByte((byte)serverName.NameType);
                writer.WriteUInt16((ushort)serverName.Length);
                // The length field written above is the character count, and the name is encoded
                // as ASCII bytes.
                writer.WriteBytes(TextEncodings.Ascii.GetBytes((string)serverName));
            }
        }
    }

    [SensitiveData]
    static readonly Func<IBinaryReader, ServerName2> ReadServerNameFunc = ReadServerName;
}
