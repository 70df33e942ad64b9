/*
 * Stores bytes in a fixed-size circular array: writes append after the stored data, reads take the
 * oldest bytes first, and both wrap past the array end; Read, Write and ReadByte lock one shared
 * object.
 */
using System;

internal class RingBuffer
{
	private readonly byte[] m_buffer;
	private readonly int m_size;
	private int m_first;
	private int m_length;
	private readonly object m_this = new object();

	public RingBuffer(int capacity)
	{
		m_buffer = new byte[capacity];
		m_size = capacity;
	}

	public void Reset() => m_first = m_length = 0;

	public int Capacity => m_size;

	public int FreeSpace => m_size - m_length;

	public int Count => m_length;

	public int Read(byte[] buffer, int offset, int count)
	{
        ArgumentValidator.ValidateBuffer(buffer, offset, count);

		if (count == 0)
			return 0;

        lock (m_this)
		{
			int result = count = Math.Min(count, m_length);

			while (count > 0)
			{
				// Each pass copies only up to the array end, so a wrapped read takes two passes;
				// e.g. capacity 8, first 6, count 4 copies 2 bytes, then 2 from index 0.
				int size = Math.Min(count, m_size - m_first);
				Array.Copy(m_buffer, m_first, buffer, offset, size);
				offset += size;
				count -= size;
				m_first = (m_first + size) % m_size;
				m_length -= size;
			}

			return result;
		}
	}

	public void Write(byte[] buffer, int offset, int count)
	{
        ArgumentValidator.ValidateBuffer(buffer, offset, count);

		if (count == 0)
			return;

        lock (m_this)
		{
			// Write stores all or nothing: it throws rather than overwrite unread bytes.
			if (count > FreeSpace)
				throw new InvalidOperationException("Not enough space in the buffer.");

			// Writing starts just past the last stored byte, wrapped modulo capacity.
			int first = (m_first + m_length) % m_buffer.Length;
			while (count > 0)
			{
				int size = Math.Min(count, m_size - first);
				Array.Copy(buffer, offset, m_buffer, first, size);
				offset += size;
				count -= size;
				first = (first + size) % m_size;
				m_length += size;
			}
		}
	}

	public int ReadByte()
	{
		lock (m_this)
		{
            if (m_length == 0)
                return -1;

			byte result = m_buffer[m_first];
			m_first = (m_first + 1) % m_size;
			--m_length;
			return result;
		}
	}
}
