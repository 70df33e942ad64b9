using System;
using System.Security.Cryptography;

/// <summary>
/// Byte array helpers: comparison, copying, padding and fixed-size integers. Integers are
/// big-endian (network order) unless the name of the method's note says otherwise.
/// </summary>
internal static class ByteArrayHelper
{
    #region comparison

    public static bool AreEqual(byte[] a, byte[] b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null || a.Length != b.Length) return false;
        return new ReadOnlySpan<byte>(a).SequenceEqual(new ReadOnlySpan<byte>(b));
    }

    public static bool AreEqual(byte[] a, int offsetA, byte[] b, int offsetB, int count)
    {
        if (a == null || b == null) return a == b;
        if (offsetA < 0 || offsetB < 0 || count < 0 || offsetA > a.Length - count || offsetB > b.Length - count) return false;
        return new ReadOnlySpan<byte>(a, offsetA, count).SequenceEqual(new ReadOnlySpan<byte>(b, offsetB, count));
    }

    public static bool AreRangesEqual(byte[] a, int offsetA, byte[] b, int offsetB, int count) => AreEqual(a, offsetA, b, offsetB, count);

    /// <summary>
    /// Compares in time that does not depend on where the arrays differ.
    /// </summary>
    public static bool FixedTimeEquals(byte[] a, byte[] b)
    {
        if (a == null || b == null) return a == b;
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    #endregion

    #region copying and padding

    public static byte[] Copy(byte[] data) => (byte[])data.Clone();

    public static byte[] CopyRange(byte[] data, int offset, int count)
    {
        byte[] result = new byte[count];
        Buffer.BlockCopy(data, offset, result, 0, count);
        return result;
    }

    /// <summary>
    /// The first <paramref name="count"/> bytes from <paramref name="offset"/>; the array itself
    /// when that is all of it.
    /// </summary>
    public static byte[] GetTruncatedArray(byte[] data, int offset, int count)
    {
        if (offset == 0 && count == data.Length) return data;
        return CopyRange(data, offset, count);
    }

    /// <summary>
    /// Prepends zero bytes up to <paramref name="length"/>; a longer array is returned as it is.
    /// </summary>
    public static byte[] PadLeft(byte[] data, int length)
    {
        if (data.Length >= length) return data;
        byte[] result = new byte[length];
        Buffer.BlockCopy(data, 0, result, length - data.Length, data.Length);
        return result;
    }

    public static byte[] vvv(byte[] data, int length) => PadLeft(data, length);

    /// <summary>
    /// Drops leading zero bytes, as TLS does with a Diffie-Hellman shared secret.
    /// </summary>
    public static byte[] vvr(byte[] data)
    {
        int start = 0;
        while (start < data.Length - 1 && data[start] == 0) start++;
        return start == 0 ? data : CopyRange(data, start, data.Length - start);
    }

    /// <summary>
    /// The SSH mpint form of an unsigned big-endian number, without its length: no leading zero
    /// bytes, but one zero byte in front when the top bit is set.
    /// </summary>
    public static byte[] ToMpint(byte[] data)
    {
        int start = 0;
        while (start < data.Length && data[start] == 0) start++;
        int count = data.Length - start;
        if (count == 0) return Array.Empty<byte>();
        bool pad = (data[start] & 0x80) != 0;
        byte[] result = new byte[count + (pad ? 1 : 0)];
        Buffer.BlockCopy(data, start, result, pad ? 1 : 0, count);
        return result;
    }

    #endregion

    #region integers

    public static void WriteUInt32(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    public static void WriteUInt32(byte[] buffer, int offset, int value) => WriteUInt32(buffer, offset, unchecked((uint)value));

    public static void vvo(byte[] buffer, int offset, int value) => WriteUInt32(buffer, offset, unchecked((uint)value));

    public static void WriteInt64(byte[] buffer, int offset, long value)
    {
        WriteUInt32(buffer, offset, unchecked((uint)(value >> 32)));
        WriteUInt32(buffer, offset + 4, unchecked((uint)value));
    }

    public static uint vuy(byte[] buffer, int offset)
        => ((uint)buffer[offset] << 24) | ((uint)buffer[offset + 1] << 16) | ((uint)buffer[offset + 2] << 8) | buffer[offset + 3];

    /// <summary>
    /// Writes the value little-endian, as the Cygwin socket handshake expects.
    /// </summary>
    public static void vvh(byte[] buffer, int offset, uint value)
    {
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
        buffer[offset + 2] = (byte)(value >> 16);
        buffer[offset + 3] = (byte)(value >> 24);
    }

    /// <summary>
    /// Writes the value little-endian, as the Cygwin socket handshake expects.
    /// </summary>
    public static void vvi(byte[] buffer, int offset, int value) => vvh(buffer, offset, unchecked((uint)value));

    #endregion
}
