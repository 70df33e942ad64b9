/*
 * Models the TLS 1.3 psk_key_exchange_modes extension as a non-empty list of modes. An instance is
 * built either from modes the caller supplies or by parsing the extension's raw bytes. Parsing
 * reads a two-byte length, then a one-byte mode count, then that many validated mode bytes, and it
 * rejects any trailing data. Serializing takes two steps: ComputeDataLength caches the byte counts
 * in fields and WriteData writes them, so the length step must run before the write. HasPskKe and
 * HasPskDheKe report whether a given mode was offered.
 */
using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal class PskKeyExchangeModesExtension : HandshakeExtension, IEquatable<PskKeyExchangeModesExtension>
{
    [SensitiveData]
    private OneOrMany<PskKeyExchangeMode> _keModes;
    private ushort _ContentLength;
    private int _keModesLength;

    public PskKeyExchangeModesExtension(OneOrMany<PskKeyExchangeMode> keModes, HandshakeType2 destinationHandshakeType)
        : base(ExtensionType.PskKeyExchangeModes, destinationHandshakeType)
    {
        // An empty list is rejected here, so an instance built from modes always holds at least
        // one.
        if (keModes.IsEmpty)
            throw new ArgumentException("keModes");

        _keModes = keModes;
    }

    public PskKeyExchangeModesExtension(ByteSegment<byte> rawValue, HandshakeType2 destinationHandshakeType)
        : base(ExtensionType.PskKeyExchangeModes, rawValue, destinationHandshakeType)
    {
        FromRawValue();
    }

    public OneOrMany<PskKeyExchangeMode> KeyExchangeModes => _keModes;

    public bool HasPskKe()
    {
        return SupportsMode(PskKeyExchangeMode.psk_ke);
    }

    public bool HasPskDheKe()
    {
        return SupportsMode(PskKeyExchangeMode.psk_dhe_ke);
    }

    private bool SupportsMode(PskKeyExchangeMode pskKeyExchangeMode)
    {
        // The loop body returns on every path, so it runs once. A single-item holder is compared
        // directly; otherwise the items are scanned for a match.
        for (;;)
        {
            if (_keModes.IsSingle)
                return _keModes.SingleItem == pskKeyExchangeMode;

            foreach (var keMode in _keModes.Items)
            {
                if (keMode == pskKeyExchangeMode)
                    return true;
            }

            return false;
        }
    }

    private void FromRawValue()
    {
        using var reader = BufferPool2.Shared.Rent(Data);
        // The leading two-byte length must be at least 1. Its exact value is not compared with the
        // remaining bytes; the end-of-data test below checks those instead.
        if (reader.ReadUInt16() < 1)
            throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

        var keModesLength = reader.ReadByte();
        // A count of 1 stores the one mode directly. Any other count reads that many mode bytes,
        // and ReadPskKeyExchangeMode validates each one.
        _keModes = keModesLength == 1 ? (OneOrMany<PskKeyExchangeMode>)ReadPskKeyExchangeMode(reader) : (OneOrMany<PskKeyExchangeMode>)ReaderExtensions.ReadArray(reader, ReadPskKeyExchangeModeFunc, keModesLength);
        if (!ReaderExtensions.IsAtEnd(reader))
            throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
    }

    static PskKeyExchangeMode ReadPskKeyExchangeMode(IBinaryReader reader)
    {
        var pskKeyExchangeMode = reader.ReadByte();
        // An unknown mode value raises a syntax error rather than being kept.
        if (!TlsHelpers.IsValidPskKeyExchangeMode((PskKeyExchangeMode)pskKeyExchangeMode))
            throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

        return (PskKeyExchangeMode)pskKeyExchangeMode;
    }

    public bool Equals(PskKeyExchangeModesExtension other) => (KeyExchangeModes.Equals(other.KeyExchangeModes));

    public override bool Equals(object obj)
    {
        if (obj is null) return false;
        return obj is PskKeyExchangeModesExtension && Equals((PskKeyExchangeModesExtension)obj);
    }

    public override int GetHashCode() => KeyExchangeModes.GetHashCode();

    protected override ushort ComputeDataLength()
    {
        // Example: two modes give _keModesLength 2 and a content length of 3, one byte for the
        // count plus one byte per mode.
        _keModesLength = KeyExchangeModes.Count;

        return _ContentLength = (ushort) (_keModesLength + 1);
    }

    protected override void WriteData(PacketWriter writer)
    {
        // Writes the values cached by ComputeDataLength, so with two modes the output is 00 03,
        // then 02, then the two mode bytes.
        writer.WriteUInt16(_ContentLength);
        writer.WriteByte((byte)_keModesLength);
        using (var enumerator = _keModes.CreateEnumerator())
        {
            while (enumerator.MoveNext())
                writer.WriteByte((byte)enumerator.Current);
        }
    }

    [SensitiveData]
    static readonly Func<IBinaryReader, PskKeyExchangeMode> ReadPskKeyExchangeModeFunc = ReadPskKeyExchangeMode;
}
