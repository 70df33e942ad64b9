/*
 * Supplies one shared delegate that returns the current UTC time, and a PacketWriter factory that
 * builds a new writer on each Rent and ignores Return.
 */
using System;

internal static class UtcClock
{
    public static Func<DateTime> GetClock() { return NowFunc; }
    private static readonly Func<DateTime> NowFunc = () => DateTime.UtcNow;
}

internal class DefaultMessageFactory : BufferPool2
{
    public override PacketWriter Rent(ByteSegment<byte> segment)
    {
        return new(segment);
    }

    public override PacketWriter Rent()
    {
        
       return new();
    }

    public override void Return(PacketWriter writer)
    {
        return;
    }
}
