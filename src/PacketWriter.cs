using System;
using Rebex.IO;

/// <summary>
/// A big-endian binary buffer that is written and read through one position.
/// Over a given segment it writes in place and reads the segment's bytes; once a write runs past
/// the end it moves to a larger array of its own. Position and length count from the start of the
/// content.
/// </summary>
internal class PacketWriter : IBinaryReader
{
    private byte[] _buffer;
    private int _origin;
    private int _capacity;
    private int _position;
    private int _length;

    public PacketWriter()
        : this(ByteSegment<byte>.Empty)
    {
    }

    public PacketWriter(byte[] data)
        : this(new ByteSegment<byte>(data))
    {
    }

    public PacketWriter(ByteSegment<byte> data)
    {
        SetContent(data);
    }

    /// <summary>
    /// Loads the segment as the content: position 0, length and capacity the segment's count.
    /// </summary>
    public void SetContent(ByteSegment<byte> data)
    {
        _buffer = data.Array ?? Array.Empty<byte>();
        _origin = data.Offset;
        _capacity = data.Count;
        _position = 0;
        _length = data.Count;
    }

    /// <summary>
    /// Drops the content; the array that held it is left to views taken before.
    /// </summary>
    public void Reset()
    {
        _buffer = Array.Empty<byte>();
        _origin = 0;
        _capacity = 0;
        _position = 0;
        _length = 0;
    }

    public virtual void Dispose()
    {
    }

    #region position and size

    public int Position
    {
        get => _position;
        set
        {
            if (value < 0 || value > _capacity) throw new ArgumentOutOfRangeException(nameof(value));
            _position = value;
            if (_length < _position) _length = _position;
        }
    }

    public int rhf
    {
        get => Position;
        set => Position = value;
    }

    /// <summary>
    /// The end of the content; setting it lower drops the bytes after it.
    /// </summary>
    public int Length
    {
        get => _length;
        set
        {
            if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
            EnsureCapacity(value);
            _length = value;
            if (_position > _length) _position = _length;
        }
    }

    public int rhe
    {
        get => Length;
        set => Length = value;
    }

    public int Capacity => _capacity;

    public int MinimumCapacity
    {
        get => _capacity;
        set => EnsureCapacity(value);
    }

    private void EnsureCapacity(int required)
    {
        if (required <= _capacity) return;
        int size = Math.Max(required, Math.Max(_capacity * 2, 256));
        byte[] buffer = new byte[size];
        Buffer.BlockCopy(_buffer, _origin, buffer, 0, Math.Max(_length, _position));
        _buffer = buffer;
        _origin = 0;
        _capacity = size;
    }

    /// <summary>
    /// The whole backing segment, from the start of the content to the capacity.
    /// </summary>
    public ByteSegment<byte> hre() => new ByteSegment<byte>(_buffer, _origin, _capacity);

    public ByteSegment<byte> GetBuffer() => hre();

    /// <summary>
    /// A view of the bytes before the position; it points into the buffer, no copy is made.
    /// </summary>
    public ByteSegment<byte> ToSegment() => new ByteSegment<byte>(_buffer, _origin, _position);

    public ByteSegment<byte> GetWrittenSegment() => ToSegment();

    public ByteSegment<byte> hqk() => ToSegment();

    /// <summary>
    /// A copy of the content.
    /// </summary>
    public byte[] ToArray()
    {
        byte[] result = new byte[_length];
        Buffer.BlockCopy(_buffer, _origin, result, 0, _length);
        return result;
    }

    public byte[] hpb() => ToArray();

    #endregion

    #region writing

    private int Advance(int count)
    {
        EnsureCapacity(_position + count);
        int index = _origin + _position;
        _position += count;
        if (_length < _position) _length = _position;
        return index;
    }

    public void WriteByte(byte value)
    {
        int i = Advance(1);
        _buffer[i] = value;
    }

    public void hpk(byte value) => WriteByte(value);

    public void WriteUInt8(byte value) => WriteByte(value);

    public void WriteUInt16(ushort value)
    {
        int i = Advance(2);
        _buffer[i] = (byte)(value >> 8);
        _buffer[i + 1] = (byte)value;
    }

    public void hpm(ushort value) => WriteUInt16(value);

    public void WriteUInt16BE(ushort value) => WriteUInt16(value);

    public void Write(ushort value) => WriteUInt16(value);

    public void WriteUInt32(uint value)
    {
        int i = Advance(4);
        _buffer[i] = (byte)(value >> 24);
        _buffer[i + 1] = (byte)(value >> 16);
        _buffer[i + 2] = (byte)(value >> 8);
        _buffer[i + 3] = (byte)value;
    }

    public void hpn(uint value) => WriteUInt32(value);

    public void Write(uint value) => WriteUInt32(value);

    public void WriteInt32(int value) => WriteUInt32(unchecked((uint)value));

    public void hpv(int value) => WriteInt32(value);

    public void Write(byte[] buffer, int offset, int count)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException(nameof(offset));
        int i = Advance(count);
        Buffer.BlockCopy(buffer, offset, _buffer, i, count);
    }

    public void hpz(byte[] buffer, int offset, int count) => Write(buffer, offset, count);

    public void WriteByteArray(byte[] buffer, int offset, int count) => Write(buffer, offset, count);

    public void WriteBytes(byte[] data) => Write(data, 0, data.Length);

    public void WriteData(byte[] data) => Write(data, 0, data.Length);

    public void hpy(byte[] data) => Write(data, 0, data.Length);

    public void WriteFill(byte value, int count)
    {
        int i = Advance(count);
        for (int n = 0; n < count; n++) _buffer[i + n] = value;
    }

    public void WriteZeros(int count) => WriteFill(0, count);

    /// <summary>
    /// Writes a blob: a 4-byte length, then the bytes.
    /// </summary>
    public void hqa(byte[] data)
    {
        WriteUInt32((uint)data.Length);
        Write(data, 0, data.Length);
    }

    /// <summary>
    /// Writes a name-list: the names joined with commas, as a blob.
    /// </summary>
    public void hqc(string[] names) => hqa(TextEncodings.dqp.GetBytes(string.Join(",", names ?? Array.Empty<string>())));

    #endregion

    #region reading

    private int Take(int count)
    {
        if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
        if (count > _length - _position) throw new PacketStreamException("Not enough data available.");
        int index = _origin + _position;
        _position += count;
        return index;
    }

    public void Skip(int count) => Take(count);

    public void hql(int count) => Take(count);

    /// <summary>
    /// Skips the bytes, throwing the given exception when fewer are left.
    /// </summary>
    public void SkipBytes(int count, Func<Exception> createException)
    {
        if (count < 0 || count > _length - _position) throw createException();
        _position += count;
    }

    public byte ReadByte() => _buffer[Take(1)];

    public byte hqm() => ReadByte();

    public bool ReadBoolean() => ReadByte() != 0;

    public ushort ReadUInt16()
    {
        int i = Take(2);
        return (ushort)((_buffer[i] << 8) | _buffer[i + 1]);
    }

    public ushort hqx() => ReadUInt16();

    public short ReadInt16() => unchecked((short)ReadUInt16());

    public uint ReadUInt32()
    {
        int i = Take(4);
        return ((uint)_buffer[i] << 24) | ((uint)_buffer[i + 1] << 16) | ((uint)_buffer[i + 2] << 8) | _buffer[i + 3];
    }

    public uint hqv() => ReadUInt32();

    public int ReadInt32() => unchecked((int)ReadUInt32());

    public ulong ReadUInt64() => ((ulong)ReadUInt32() << 32) | ReadUInt32();

    public long ReadInt64() => unchecked((long)ReadUInt64());

    public void ReadBytes(byte[] buffer, int offset, int count)
    {
        if (buffer == null) throw new ArgumentNullException(nameof(buffer));
        if (offset < 0 || count < 0 || offset > buffer.Length - count) throw new ArgumentOutOfRangeException(nameof(offset));
        int i = Take(count);
        Buffer.BlockCopy(_buffer, i, buffer, offset, count);
    }

    public void ReadByteArray(byte[] buffer, int offset, int count) => ReadBytes(buffer, offset, count);

    public byte[] ReadBytes(int count)
    {
        int i = Take(count);
        byte[] result = new byte[count];
        Buffer.BlockCopy(_buffer, i, result, 0, count);
        return result;
    }

    public byte[] hqo(int count) => ReadBytes(count);

    public ByteSegment<byte> ReadSegment(int count) => new ByteSegment<byte>(_buffer, Take(count), count);

    public ByteSegment<byte> ReadBinary(int count) => ReadSegment(count);

    public ByteSegment<byte> ReadSegmentInto(ByteSegment<byte> target)
    {
        int i = Take(target.Count);
        if (target.Count != 0) Buffer.BlockCopy(_buffer, i, target.Array, target.Offset, target.Count);
        return target;
    }

    public byte[] ReadToEnd() => ReadBytes(_length - _position);

    /// <summary>
    /// Reads a blob: a 4-byte length, then that many bytes.
    /// </summary>
    public byte[] ReadBlob() => ReadBytes(ReadBlobLength());

    public byte[] hqy() => ReadBlob();

    public ByteSegment<byte> ReadBlobSegment() => ReadSegment(ReadBlobLength());

    private int ReadBlobLength()
    {
        uint length = ReadUInt32();
        if (length > (uint)(_length - _position)) throw new PacketStreamException("Not enough data available.");
        return (int)length;
    }

    public string ReadString() => TextEncodings.Default.GetString(ReadBlob());

    public string ReadUtf8String() => TextEncodings.Utf8.GetString(ReadBlob());

    public string ReadAsciiString() => TextEncodings.Ascii.GetString(ReadBlob());

    public string[] ReadNameList()
    {
        string text = TextEncodings.dqp.GetString(ReadBlob());
        return text.Length == 0 ? Array.Empty<string>() : text.Split(',');
    }

    public string[] hrb() => ReadNameList();

    public byte[] ReadMpint() => ReadBlob();

    public ByteSegment<byte> ReadMpintSegment() => ReadBlobSegment();

    #endregion
}
