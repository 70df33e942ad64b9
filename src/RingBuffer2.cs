/*
 * Stores bytes in a fixed-size circular array. Write appends after the last stored byte and Read
 * removes bytes from head. Each splits its copy in two when the range wraps past the end, and both
 * run under a private lock.
 */
using System;

internal class RingBuffer2
{
	private readonly byte[] buffer;
	private int head;
	private int count;

	public int Capacity
	{
		get { return buffer.Length; }
	}

	public int FreeSpace
	{
		get { return buffer.Length - count; }
	}

	public int Count
	{
		get { return count; }
	}

	private readonly object syncRoot = new object();

	public RingBuffer2(int capacity)
	{
		buffer = new byte[capacity];
	}

	public void Write(byte[] data, int offset, int length)
	{
		lock (syncRoot)
		{
			// A write is all or nothing: a write larger than the free space throws and stores
			// nothing.
			if (length > FreeSpace)
			{
				throw new InvalidOperationException("Not enough space in the buffer.");
			}

			int tail = (head + count) % buffer.Length;
			count += length;

			// Example: capacity 8, head 5, count 2 gives tail 7. Writing 3 bytes then copies 1
			// byte to index 7 and 2 bytes to indexes 0 and 1.
			int firstPart = buffer.Length - tail;
			if (length <= firstPart)
			{
				Array.Copy(data, offset, buffer, tail, length);
			}
			else
			{
				Array.Copy(data, offset, buffer, tail, firstPart);
				Array.Copy(data, offset + firstPart, buffer, 0, length - firstPart);
			}
		}
	}

	public int Read(byte[] data, int offset, int length)
	{
		lock (syncRoot)
		{
			// Returns fewer bytes than asked for when fewer are stored, and 0 when the buffer is
			// empty.
			length = Math.Min(length, count);
			if (length == 0)
			{
				return 0;
			}

			int firstPart = buffer.Length - head;
			if (length > firstPart)
			{
				Array.Copy(buffer, head, data, offset, firstPart);
				// Example: capacity 8, head 6, count 4, reading 4 copies indexes 6 and 7, then
				// indexes 0 and 1, and head becomes 2.
				head = length - firstPart;
				Array.Copy(buffer, 0, data, offset + firstPart, head);
			}
			else
			{
				Array.Copy(buffer, head, data, offset, length);
				head = (head + length) % buffer.Length;
			}

			count -= length;
			return length;
		}
	}
}
