// ReSharper disable once CheckNamespace
internal static class SegmentExtensions2
{
    /// <summary>
    /// Writes the three bytes most significant first, in big-endian order.
    /// </summary>
    public static void WriteFields(this PacketWriter writer, UInt24 value)
    {
        writer.WriteByte(value.High);
        writer.WriteByte(value.Middle);
        writer.WriteByte(value.Low);
    }

    public static void WriteSegment(this PacketWriter writer, ByteSegment<byte> data)
    {
        if (data.IsEmpty) return;

        // Contiguous data goes out in one Write; otherwise each sub-segment is written through
        // this method recursively, and empty data writes nothing.
        if (data.IsContiguous)
        {
            writer.Write(data.Array, data.Offset, data.Count);
            return;
        }

        foreach (var segment in data.Segments)
        {
            writer.WriteSegment(segment);
        }
    }
}
