using System;
using System.IO;

/// <summary>
/// Useful utility functions for dealing with streams.
/// </summary>
internal static class LittleEndianCodec
{
    /// <summary>
    /// Reads data from stream (until it buffer is filled or end of stream is reached).
    /// </summary>
    /// <param name="stream">An object that inherits from System.IO.Stream class.</param>
    /// <param name="buffer">An array of bytes.</param>
    /// <param name="index">A position in the buffer.</param>
    /// <param name="count">A number of bytes.</param>
    public static int ReadAvailable(Stream stream, byte[] buffer, int index, int count)
    {
        // Keeps reading until count bytes arrive or the stream ends, so one short Read does not
        // end the call early.
        var total = 0;

        while (total < count)
        {
            var read = stream.Read(buffer, index + total, count - total);

            // Treats a zero or negative result as end of stream, so the loop cannot spin on a
            // non-positive read.
            if (read <= 0)
            {
                // end of stream
                break;
            }

            total += read;
        }

        // Returns fewer than count bytes only at end of stream; zero means nothing was left.
        return total;
    }
    
    /// <summary>
    /// Reads data from the stream.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="buffer">The buffer.</param>
    /// <param name="index">The index.</param>
    /// <param name="count">The count.</param>
    /// <param name="rest">Lets you determine how many bytes is not read from the input stream. The value is reduced by number of bytes which have been successfully read. Pass long.MaxValue to disable this feature.</param>
    /// <exception cref="InvalidOperationException">Not enough data within the stream.</exception>
    public static void ReadExactlyTracked(Stream stream, byte[] buffer, int index, int count, ref long rest)
    {
        // Bytes already read are left in the buffer and subtracted from rest even when the read
        // ends up short.
        var read = ReadAvailable(stream, buffer, index, count);

        // With long.MaxValue passed in, subtracting a count of at most int.MaxValue cannot
        // overflow.
        rest -= read;

        // Throws only after rest has been reduced, so rest still shows the bytes actually used up.
        if (read < count)
        {
            throw new InvalidOperationException("Not enough data within the stream.");
        }
    }

    /// <summary>
    /// Reads a short value (2 bytes).
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="buffer">The buffer.</param>
    /// <param name="index">The index.</param>
    /// <returns>A 16-bit unsigned integer.</returns>
    /// <exception cref="InvalidOperationException">Not enough data within the stream.</exception>
    public static ushort ReadUInt16(Stream stream, byte[] buffer, int index)
    {
        // The buffer needs at least index + 2 bytes; the value is decoded from the same place it
        // was read into.
        StreamExtensions.ReadExactly(stream, buffer, index, 2);

        return DecodeUInt16(buffer, ref index);
    }

    /// <summary>
    /// Reads a short value (2 bytes).
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="buffer">The buffer.</param>
    /// <param name="index">The index.</param>
    /// <param name="rest">Lets you determine how many bytes is not read from the input stream. The value is reduced by number of bytes which have been successfully read. Pass long.MaxValue to disable this feature.</param>
    /// <returns>A 16-bit unsigned integer.</returns>
    /// <exception cref="InvalidOperationException">Not enough data within the stream.</exception>
    public static ushort ReadUInt16Tracked(Stream stream, byte[] buffer, int index, ref long rest)
    {
        stream.ReadExactly(buffer, index, 2);
        // Subtracted only after ReadExactly succeeds, so on a short read rest stays unchanged
        // here, unlike ReadExactlyTracked.
        rest -= 2;

        return DecodeUInt16(buffer, ref index);
    }

    /// <summary>
    /// Reads an int value (4 bytes).
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="buffer">The buffer.</param>
    /// <param name="index">The index.</param>
    /// <returns>A 32-bit unsigned integer.</returns>
    /// <exception cref="InvalidOperationException">Not enough data within the stream.</exception>
    public static uint ReadUInt32(Stream stream, byte[] buffer, int index)
    {
        StreamExtensions.ReadExactly(stream, buffer, index, 4);

        return DecodeUInt32(buffer, ref index);
    }

    /// <summary>
    /// Reads an int value (4 bytes).
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <param name="buffer">The buffer.</param>
    /// <param name="index">The index.</param>
    /// <param name="rest">Lets you determine how many bytes is not read from the input stream. The value is reduced by number of bytes which have been successfully read. Pass long.MaxValue to disable this feature.</param>
    /// <returns>A 32-bit unsigned integer.</returns>
    /// <exception cref="InvalidOperationException">Not enough data within the stream.</exception>
    public static uint ReadUInt32Tracked(Stream stream, byte[] buffer, int index, ref long rest)
    {
        stream.ReadExactly(buffer, index, 4);
        rest -= 4;

        return DecodeUInt32(buffer, ref index);
    }

    /// <summary>
    /// Decodes a value (2 bytes) from byte array (beginning on specified index).
    /// </summary>
    /// <param name="buffer">An array of bytes.</param>
    /// <param name="index">A position in the buffer.</param>
    /// <returns>A 16-bit unsigned integer.</returns>
    public static ushort DecodeUInt16(byte[] buffer, ref int index)
    {
        // Little-endian: the low byte comes first, so bytes 0x34 0x12 decode to 0x1234. Moves
        // index forward by 2.
        return (ushort)(

                    + (buffer[index++])
                    + (buffer[index++] << 8)
               );
    }

    /// <summary>
    /// Decodes a value (4 bytes) from byte array (beginning on specified index).
    /// </summary>
    /// <param name="buffer">An array of bytes.</param>
    /// <param name="index">A position in the buffer.</param>
    /// <returns>A 32-bit unsigned integer.</returns>
    public static uint DecodeUInt32(byte[] buffer, ref int index)
    {
        // The top byte is widened to uint before shifting by 24, so a byte of 0x80 or more cannot
        // overflow a signed int. Moves index forward by 4.
        return
                (uint)(
                    + (buffer[index++])
                    + (buffer[index++] << 8)
                    + (buffer[index++] << 16)
               ) + ((uint)buffer[index++] << 24);
    }

    /// <summary>
    /// Decodes a value (8 bytes) from byte array (beginning on specified index).
    /// </summary>
    /// <param name="buffer">An array of bytes.</param>
    /// <param name="index">A position in the buffer.</param>
    /// <returns>A 64-bit signed integer.</returns>
    public static long DecodeUInt64(byte[] buffer, ref int index)
    {
        // The operands are evaluated left to right, so the low word is read first; the low part is
        // an unsigned uint, so it is not sign-extended into the high bits.
        return DecodeUInt32(buffer, ref index) | ((long)DecodeUInt32(buffer, ref index) << 32);
    }

    /// <summary>
    /// Encodes a value (2 bytes) to byte array (beginning on specified index).
    /// </summary>
    /// <param name="value">Value.</param>
    /// <param name="buffer">An array of bytes.</param>
    /// <param name="index">A position in the buffer.</param>
    public static void EncodeUInt16(ushort value, byte[] buffer, ref int index)
    {
        // Little-endian, the reverse of DecodeUInt16: 0x1234 is written as 0x34 then 0x12.
        buffer[index++] = (byte)(value);
        buffer[index++] = (byte)(value >> 8);
    }

    /// <summary>
    /// Encodes a value (4 bytes) to byte array (beginning on specified index).
    /// </summary>
    /// <param name="value">A 32-bit unsigned integer.</param>
    /// <param name="buffer">An array of bytes.</param>
    /// <param name="index">A position in the buffer.</param>
    public static void EncodeUInt32(uint value, byte[] buffer, ref int index)
    {
        buffer[index++] = (byte)(value);
        buffer[index++] = (byte)(value >> 8);
        buffer[index++] = (byte)(value >> 16);
        buffer[index++] = (byte)(value >> 24);
    }

    /// <summary>
    /// Encodes a value (8 bytes) to byte array (beginning on specified index).
    /// </summary>
    /// <param name="value">A 64-bit signed integer.</param>
    /// <param name="buffer">An array of bytes.</param>
    /// <param name="index">A position in the buffer.</param>
    public static void EncodeUInt64(long value, byte[] buffer, ref int index)
    {
        // Shifting a long copies the sign bit in, but each byte keeps only its own eight bits, so
        // negative values round-trip through DecodeUInt64.
        buffer[index++] = (byte)(value);
        buffer[index++] = (byte)(value >> 8);
        buffer[index++] = (byte)(value >> 16);
        buffer[index++] = (byte)(value >> 24);
        buffer[index++] = (byte)(value >> 32);
        buffer[index++] = (byte)(value >> 40);
        buffer[index++] = (byte)(value >> 48);
        buffer[index++] = (byte)(value >> 56);
    }

    /// <summary>
    /// Gets a string from byte array (beginning on specified index).
    /// </summary>
    /// <param name="buffer">An array of bytes.</param>
    /// <param name="index">A position in the buffer.</param>
    /// <param name="count">A number of bytes.</param>
    /// <param name="encoding">The character encoding.</param>
    /// <returns>The value of specified bytes in specified character encoding.</returns>
    public static string DecodeString(byte[] buffer, ref int index, int count, System.Text.Encoding encoding)
    {
        // count is the number of bytes, not characters; index moves forward by count, whatever the
        // encoding decodes.
        string result = encoding.GetString(buffer, index, count);
        index += count;
        return result;
    }

    /// <summary>
    /// Fills a part of a byte array with the specified value.
    /// </summary>
    /// <param name="buffer">An array of bytes.</param>
    /// <param name="index">A position in the buffer.</param>
    /// <param name="count">A number of bytes.</param>
    /// <param name="value">The value to fill with.</param>
    public static void FillBytes(byte[] buffer, int index, int count, byte value)
    {
        // Short ranges are filled byte by byte, because the doubling copy below starts with four
        // bytes.
        if (count < 4)
        {
            while (count-- > 0)
            {
                buffer[index++] = value;
            }
            return;
        }

        buffer[index] = value;
        buffer[index + 1] = value;
        buffer[index + 2] = value;
        buffer[index + 3] = value;

        // Each pass copies the filled part onto the following bytes, doubling it: with count 10,
        // the passes copy 4 bytes to offset 4, then 2 bytes to offset 8.
        for (int filled = 4; filled < count; filled <<= 1)
        {
            Array.Copy(buffer, index, buffer, index + filled, Math.Min(filled, count - filled));
        }
    }
}
