using System;

/// <summary>
/// A first-in, first-out queue of bytes: written at the end, read and consumed from the start.
/// </summary>
internal sealed class ByteQueue
{
    private byte[] buffer = Array.Empty<byte>();
    private int start;
    private int length;

    public int Length => length;

    public void Clear()
    {
        start = 0;
        length = 0;
    }

    public void Write(byte[] data, int offset, int count)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (offset < 0 || count < 0 || offset > data.Length - count) throw new ArgumentOutOfRangeException(nameof(offset));
        if (start + length + count > buffer.Length)
        {
            byte[] target = length + count > buffer.Length ? new byte[Math.Max(length + count, buffer.Length * 2)] : buffer;
            Buffer.BlockCopy(buffer, start, target, 0, length);
            buffer = target;
            start = 0;
        }
        Buffer.BlockCopy(data, offset, buffer, start + length, count);
        length += count;
    }

    /// <summary>
    /// Copies <paramref name="count"/> bytes starting <paramref name="offset"/> bytes from the head,
    /// without consuming them.
    /// </summary>
    public byte[] GetBytes(int offset, int count)
    {
        if (offset < 0 || count < 0 || offset > length - count) throw new ArgumentOutOfRangeException(nameof(count));
        byte[] result = new byte[count];
        Buffer.BlockCopy(buffer, start + offset, result, 0, count);
        return result;
    }

    /// <summary>
    /// Drops <paramref name="count"/> bytes from the head.
    /// </summary>
    public void Consume(int count)
    {
        if (count < 0 || count > length) throw new ArgumentOutOfRangeException(nameof(count));
        start += count;
        length -= count;
        if (length == 0) start = 0;
    }
}
