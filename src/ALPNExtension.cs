/*
 * Builds, serializes and parses the TLS application-layer protocol negotiation extension as a list
 * of protocol name strings. One constructor takes names and a mode. The other takes raw bytes and
 * parses them at once: in aup mode it reads a list of any length, otherwise exactly one selected
 * name. ComputeDataLength encodes the names and caches the lengths that WriteData then writes, so
 * it has to run first. Equality and hashing use the two side flags and the names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// RFC7301
/// </summary>
internal class AlpnExtension : HandshakeExtension, IEquatable<AlpnExtension>
{
    private const string InvalidProtocolMessage = "AppLayerProtocolNegotiation extension - invalid length of the utf8 encoded protocol name.";

    private const string OnlyOneProtocol = "AppLayerProtocolNegotiation extension - only one selected application protocol is allowed.";

    // RFC7301
    // opaque ProtocolName<1..2^8-1>;
    // struct {    ProtocolName protocol_name_list<2..2^16-1>   } ProtocolNameList;
    [SensitiveData] private static readonly Func<IBinaryReader, string> ReadStringFunc = ReadProtocolName;

    /// <summary>
    /// Holds the whole offered list when _clientSide is set, otherwise the single selected name.
    /// </summary>
    [SensitiveData] private OneOrMany<string> _appProtocolNames;
    [SensitiveData] private bool _selectedOnly;
    [SensitiveData] private bool _clientSide;
    /// <summary>
    /// Encoded names and their summed byte count, filled by ComputeDataLength for WriteData;
    /// _rawLength adds the 2-byte list length prefix.
    /// </summary>
    private OneOrMany<ByteSegment<byte>> _protocolNames;
    private int _protocolNamesLen;
    private ushort _rawLength;

    /// <summary>
    /// At least one name is required; aup mode marks the extension as the offered list, any other
    /// mode as a single selection.
    /// </summary>
    public AlpnExtension(OneOrMany<string> appProtocolNames, HandshakeType2 mode)
        : base(ExtensionType.ApplicationLayerProtocolNegotiation, mode)
    {
        if (appProtocolNames.IsEmpty)
        {
            throw new ArgumentException(nameof(appProtocolNames));
        }

        _appProtocolNames = appProtocolNames;
        _clientSide = mode == HandshakeType2.aup;
        _selectedOnly = !_clientSide;
    }

    public AlpnExtension(ByteSegment<byte> raw, HandshakeType2 mode)
        : base(ExtensionType.ApplicationLayerProtocolNegotiation, raw, mode) => Parse();

    public OneOrMany<string> ProtocolNames => _appProtocolNames;

    public bool IsClientSide => _clientSide;

    public bool IsSelected => _selectedOnly;

    public string SelectedProtocol => _appProtocolNames.SingleItem;

    private void Parse()
    {
        // Malformed bytes throw here, and so from the raw-bytes constructor.
        if (Context == HandshakeType2.aup)
        {
            ParseWhenServerEndPoint();
        }
        else
        {
            ParseWhenClientEndpoint();
        }
    }

    public bool Equals(AlpnExtension? other) =>
        (_clientSide == other._clientSide) &&
        (_selectedOnly == other._selectedOnly) &&
        _appProtocolNames.Equals(other._appProtocolNames);

    public override bool Equals(object? obj) => obj is AlpnExtension ext && Equals(ext);

    public override int GetHashCode() => (((DebuggerString().GetHashCode() * 397) ^ _clientSide.GetHashCode()) * 397) ^ _selectedOnly.GetHashCode();

    protected override ushort ComputeDataLength()
    {
        // GetProtocol adds to this for each name, so it is reset first or repeated calls would
        // keep adding.
        _protocolNamesLen = 0;

        if (_appProtocolNames.IsArray)
        {
            ByteSegment<byte>[] protocols = new ByteSegment<byte>[_appProtocolNames.Count];

            for (int i = 0; i < _appProtocolNames.Count; i++)
            {
                protocols[i] = (ByteSegment<byte>)GetProtocol(_appProtocolNames[i]);
            }

            _protocolNames = (OneOrMany<ByteSegment<byte>>)protocols;
        }
        else
        {
            _protocolNames = new OneOrMany<ByteSegment<byte>>((ByteSegment<byte>)GetProtocol(_appProtocolNames.SingleItem));
        }

        // Each name counts its bytes plus one length byte, and 2 more hold the list length: names
        // of 2 and 8 bytes give 3 + 9 = 12, so 14 is returned.
        _rawLength = (ushort)(_protocolNamesLen + 2);

        CheckLength(_rawLength);

        return _rawLength;
    }

    /// <summary>
    /// Writes _rawLength, the list length, then for each name a byte from protocol.ylo followed by
    /// its bytes; all of these come from ComputeDataLength and are default or stale without it.
    /// </summary>
    protected override void WriteData(PacketWriter writer)
    {
        writer.hpm(_rawLength);
        writer.hpm((ushort)_protocolNamesLen);

        using (OneOrMany<ByteSegment<byte>>.OneOrManyEnumerator enumerator = _protocolNames.CreateEnumerator())
        {
            while (enumerator.MoveNext())
            {
                ByteSegment<byte> protocol = enumerator.Current;
                writer.hpk((byte)protocol.ylo);
                SegmentExtensions2.WriteSegment(writer, protocol);
            }
        }
    }

    public override string ToString()
    {
        string protocols = DebuggerString();

        if (IsSelected)
        {
            return StringFormatter.xhg("SelectedProtocol: {0}", SelectedProtocol);
        }

        return StringFormatter.xhg("Protocols: {0}", protocols);
    }

    private void ParseWhenClientEndpoint()
    {
        using (IBinaryReader reader = BufferPool2.Shared.Rent(Data))
        {
            // The first 16-bit value must lie in 2..65535; the second is the byte length of the
            // name list that ReadList consumes.
            CheckLength(reader.hqx());

            ushort len = reader.hqx();
            ByteSegment<string> names = ReadProtocolNames(reader, len);

            // A received selection must hold exactly one name; any other names.ylo value throws.
            if (names.ylo != 1)
            {
                throw new Tls13SemanticException(OnlyOneProtocol);
            }

            _appProtocolNames = (OneOrMany<string>)names.ogp();
            _clientSide = false;
            _selectedOnly = true;

            // Bytes left after the list mean the declared lengths do not match the data, so
            // parsing fails.
            if (!ReaderExtensions.IsAtEnd(reader))
            {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
        }
    }

    private void ParseWhenServerEndPoint()
    {
        using (IBinaryReader reader = BufferPool2.Shared.Rent(Data))
        {
            CheckLength(reader.hqx());

            ushort len = reader.hqx();
            ByteSegment<string> names = ReadProtocolNames(reader, len);

            _appProtocolNames = (OneOrMany<string>)names.ogf();
            _clientSide = true;
            _selectedOnly = false;

            if (!ReaderExtensions.IsAtEnd(reader))
            {
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
            }
        }
    }

    private static string GetProtocolString(byte[] bytes) => TextEncodings.dqs.GetString(bytes);

    private static ByteSegment<string> ReadProtocolNames(IBinaryReader src, int length) => ReaderExtensions.ReadList<string>(src, ReadStringFunc, length);

    private static string ReadProtocolName(IBinaryReader src)
    {
        // Each name is a one-byte length of 1..255 followed by that many bytes, decoded with
        // TextEncodings.dqs; a zero length throws.
        byte length = src.hqm();
        CheckProtocolLength(length);
        return GetProtocolString(src.hqo(length));
    }

    private static void CheckLength(int length)
    {
        if (length < 2 || length > 65535)
        {
            throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
        }
    }

    private static byte[] GetProtocolBytes(string protocol) => TextEncodings.dqs.GetBytes(protocol);

    private byte[] GetProtocol(string protocol)
    {
        byte[] temp = GetProtocolBytes(protocol);
        CheckProtocolLength(temp.Length);
        // This side effect is what ComputeDataLength sums: encoded length plus one length byte per
        // name.
        _protocolNamesLen += temp.Length + 1;
        return temp;
    }

    private static void CheckProtocolLength(int length)
    {
        if (length < 1 || length > 255)
        {
            throw new Tls13SyntaxException(InvalidProtocolMessage);
        }
    }

    /// <summary>
    /// A selection yields the single name; a list yields each name followed by a line break, so the
    /// text ends with one. GetHashCode hashes this text.
    /// </summary>
    private string DebuggerString()
    {
        if (IsSelected)
        {
            return SelectedProtocol;
        }

        IEnumerable<string> collection = ProtocolNames;

        StringBuilder joinedStringBuilder = collection.Aggregate(new StringBuilder(), (builder, protocol) => builder.AppendLine(protocol));

        return joinedStringBuilder.ToString();
    }
}
