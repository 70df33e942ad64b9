/*
 * Reads and writes the key share extension as a list of key share entries. The list is prefixed by
 * its byte length, with an outer two-byte length in front. When parsing, Init checks the outer
 * length and reads the list through the static readEntry delegate, then rejects trailing bytes.
 * When writing, ComputeDataLength must run before WriteData because it stores both lengths that
 * WriteData emits.
 */
using System;
using Rebex.Net.Tls13;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

/// <summary>
/// Represents the KeyShare extension.
/// </summary>
internal class KeyShareExtension : HandshakeExtension, IEquatable<KeyShareExtension>
{
    [SensitiveData]
    private OneOrMany<KeyShareEntry> entries;
    private ushort cachedLength;
    private int entriesLength;

    /// <summary>
    /// Initializes a new instance of the <see cref="KeyShareExtension"/> class.
    /// </summary>
    /// <param name="entries">The key share entries.</param>
    /// <param name="messageType">Type of the message.</param>
    public KeyShareExtension(OneOrMany<KeyShareEntry> entries, HandshakeType2 messageType)
        : base(ExtensionType.KeyShare, messageType)
    {
        this.entries = entries;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="KeyShareExtension"/> class.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="messageType">Type of the message.</param>
    /// <exception cref="Tls13SyntaxException">Invalid raw (byte[]) data for extension.</exception>
    public KeyShareExtension(ByteSegment<byte> data, HandshakeType2 messageType)
        : base(ExtensionType.KeyShare, data, messageType)
    {
        this.Init();
    }

    /// <summary>
    /// Gets the key share entries.
    /// </summary>
    public OneOrMany<KeyShareEntry> Entries => this.entries;

    private void Init()
    {
        using (var reader = BufferPool2.Shared.Rent(this.Data))
        {
            // The outer length must be at least 2 so that it can hold the inner list length.
            if (reader.ReadUInt16() < 2)
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

            // ReadEntries consumes the inner length and then exactly that many bytes of entries.
            this.entries = (OneOrMany<KeyShareEntry>)ReadEntries(reader);
            if (!ReaderExtensions.IsAtEnd(reader))
                throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");
        }
    }

    /// <inheritdoc />
    public override bool Equals(object obj)
    {
        if (obj == null)
            return false;

        return obj is KeyShareExtension extension && this.Equals(extension);
    }

    /// <inheritdoc />
    public bool Equals(KeyShareExtension other)
    {
        return this.Entries.Equals(other.Entries);
    }

    /// <inheritdoc />
    public override int GetHashCode()
    {
        return this.Entries.GetHashCode();
    }

    /// <inheritdoc />
    protected override ushort ComputeDataLength()
    {
        this.entriesLength = 0;
        // The entry sizes from GetKeyShareLength are summed, and the enumerator is disposed in
        // finally even if an entry throws. For example, entries of 36 and 69 bytes give an
        // entriesLength of 105.
        var enumerator = this.Entries.CreateEnumerator();
        try
        {
            while (enumerator.MoveNext())
                this.entriesLength += enumerator.Current.GetKeyShareLength();
        }
        finally
        {
            enumerator.Dispose();
        }

        // The extra 2 covers the inner list length. In the example above this gives 107, and the
        // base then reports 4 + 107 = 111 for the whole extension.
        this.cachedLength = (ushort)(this.entriesLength + 2);
        return this.cachedLength;
    }

    /// <inheritdoc />
    protected override void WriteData(PacketWriter writer)
    {
        // The outer length is written first, then the inner list length, then each entry in
        // enumeration order, matching the layout Init parses.
        writer.WriteUInt16(this.cachedLength);
        writer.WriteUInt16((ushort)this.entriesLength);

        var enumerator = this.Entries.CreateEnumerator();
        try
        {
            while (enumerator.MoveNext())
                enumerator.Current.WriteKeyShare(writer);
        }
        finally
        {
            enumerator.Dispose();
        }
    }

    private static ByteSegment<KeyShareEntry> ReadEntries(IBinaryReader reader)
    {
        var length = reader.ReadUInt16();
        // A zero list length yields an empty segment without calling ReadList.
        if (length == 0)
            return ByteSegment<KeyShareEntry>.Empty;

        return ReaderExtensions.ReadList(reader, readEntry, length);
    }

    private static KeyShareEntry ReadEntry(IBinaryReader reader)
    {
        return KeyShareEntry.ReadKeyShare(reader);
    }

    /// <summary>
    /// The delegate is held in a static field, so each ReadEntries call passes the same instance to
    /// ReadList.
    /// </summary>
    [SensitiveData]
    private static Func<IBinaryReader, KeyShareEntry> readEntry = ReadEntry;
}
