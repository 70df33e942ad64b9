using System;
using System.Runtime.InteropServices;

/// <summary>
/// Pins a range of a byte array so native code can read or write it through a pointer; the range
/// stays pinned until Release (or Free) is called.
/// </summary>
internal struct PinnedBuffer
{
	private GCHandle _handle;
	private readonly int _offset;
	private readonly int _length;

	public PinnedBuffer(byte[] buffer, int offset, int count)
	{
		if (buffer == null)
			throw new ArgumentNullException("buffer");
		if (offset < 0 || count < 0 || offset > buffer.Length - count)
			throw new ArgumentOutOfRangeException("offset");
		_handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
		_offset = offset;
		_length = count;
	}

	/// <summary>
	/// Pins the array from offset to its end.
	/// </summary>
	public PinnedBuffer(byte[] buffer, int offset)
		: this(buffer, offset, buffer == null ? 0 : buffer.Length - offset)
	{
	}

	/// <summary>
	/// Number of bytes in the pinned range.
	/// </summary>
	public int Length => _length;

	/// <summary>
	/// Address of the first byte of the range.
	/// </summary>
	public IntPtr GetPointer()
	{
		return _handle.AddrOfPinnedObject() + _offset;
	}

	public void Release()
	{
		if (_handle.IsAllocated)
			_handle.Free();
	}

	public void Free() => Release();

	public static explicit operator PinnedBuffer(ByteSegment<byte> segment)
	{
		return new PinnedBuffer(segment.Array, segment.Offset, segment.Count);
	}
}
