/*
 * Adds TLS 1.3 parsing helpers to IBinaryReader: a three-byte header, fixed-length byte and string
 * reads, arrays of a known count, slices of the reader's data relative to position rhf, and
 * length-bounded lists. The slicing helpers read from the data without moving rhf, while
 * ReadString advances by the length it decodes. ReadList keeps calling the element reader until
 * the bytes consumed reach the stated length.
 */
using System;
using Rebex.IO;
using Rebex.Net.Tls13;

internal static class ReaderExtensions
{
    public static UInt24 ReadHeader(this IBinaryReader reader)
    {
        if (reader == null) throw new ArgumentNullException("reader");
        byte first = reader.hqm();
        byte second = reader.hqm();
        // The bytes go to UInt24 in reverse of read order: the third byte read comes first and the
        // first byte read comes last.
        return new UInt24(reader.hqm(), second, first);
    }

    public static ByteSegment<byte> ReadBuffer(this IBinaryReader reader, int length)
    {
        if (reader == null) throw new ArgumentNullException("reader");
        // A zero length returns the shared EmptyBytes without calling into the reader.
        return length == 0 ? Tls13Messages.EmptyBytes : reader.hqo(length);
    }

    public static T[] ReadArray<T>(this IBinaryReader reader, Func<IBinaryReader, T> read, int numberOfElements)
    {
        if (reader == null) throw new ArgumentNullException("reader");
        if (numberOfElements < 0) throw new ArgumentOutOfRangeException("numberOfElements");

        T[] items = new T[numberOfElements];
        for (int i = 0; i < numberOfElements; i++)
        {
            items[i] = read(reader);
        }

        return items;
    }

    public static bool IsAtEnd(this IBinaryReader reader)
    {
        if (reader == null) throw new ArgumentNullException("reader");
        return reader.rhf == reader.rhe;
    }

    public static string ReadString(this IBinaryReader reader, int length)
    {
        if (reader == null) throw new ArgumentNullException("reader");
        if (length < 0) throw new ArgumentOutOfRangeException("length");
        // The whole string must lie before rhe. For example, with rhf 10 and rhe 14, a length of 5
        // throws.
        if (length > reader.rhe - reader.rhf) throw new PacketStreamException("Not enough data available.");

        var data = reader.hre().ofz();
        // The offset into the backing array is the segment's own start ott plus the current
        // position rhf.
        string text = TextEncodings.dqp.GetString(data.ots, data.ott + reader.rhf, length);
        reader.hql(length);
        return text;
    }

    public static ByteSegment<byte> ReadRemaining(this IBinaryReader reader)
    {
        if (reader == null) throw new ArgumentNullException("reader");
        var data = reader.hre();
        return data.ogc(reader.rhf);
    }

    public static ByteSegment<byte> ReadSegment(this IBinaryReader reader, int offset, int length)
    {
        if (reader == null) throw new ArgumentNullException("reader");
        var data = reader.hre();
        return data.ogd(reader.rhf + offset, length);
    }

    public static ByteSegment<byte> ReadSliceFrom(this IBinaryReader reader, int offset)
    {
        if (reader == null) throw new ArgumentNullException("reader");
        var data = reader.hre();
        return data.ogc(reader.rhf + offset);
    }

    public static ByteSegment<T> ReadList<T>(this IBinaryReader reader, Func<IBinaryReader, T> read, int length)
    {
        int consumed = 0;
        var list = CollectionFactory.CreateList<T>(8);

        while (consumed < length)
        {
            int position = reader.rhf;
            T item = read(reader);
            list.AddItem(item);
            // Each item counts as many bytes as its read moved the position.
            consumed += reader.rhf - position;
        }

        // The last item can overrun the bound. For example, with length 5 and 2-byte items,
        // consumed goes 2, 4, 6, and then this throws.
        if (consumed > length)
            throw new Tls13SyntaxException("Invalid raw (byte[]) data for extension.");

        // Extended mode uses ToArrayAndRelease instead of a plain ToArray.
        return FeatureFlags2.EnableExtendedMode ? list.ToArrayAndRelease() : list.ToArray();
    }
}
