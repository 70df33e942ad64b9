using System;

/// <summary>
/// Lends big-endian readers over given bytes; a reader goes back to the pool it came from.
/// </summary>
internal interface BigEndianReaderPool : IDisposable
{
    IBinaryReader Rent(ByteSegment<byte> data);

    void Return(IBinaryReader reader);
}
