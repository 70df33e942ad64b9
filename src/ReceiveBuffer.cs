/*
 * Holds received bytes in a fixed array as a window of Length bytes starting at ReadIndex, with
 * free space after it. Callers fill the segment from GetReadableSegment and then Commit the byte
 * count. Read or Discard consume bytes from the front, and Unread puts consumed bytes back.
 * Compact shifts the remaining bytes to index zero so that FreeSpace grows.
 */
using System;
using System.Linq;
using System.Security;
using System.Net.Sockets;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Serilog;


class ReceiveBuffer {

	public byte[] Buffer { get; private set; }

	public int ReadIndex { get; private set; }
	public int Length    { get; private set; }

	/// <summary>
	/// Holds the write position at the moment the buffer was last fully drained. Unread uses it to
	/// recover those bytes after the window has been reset to zero.
	/// </summary>
	private int drainedEnd;

	public int Capacity   => Buffer.Length;
	public int WriteIndex => ReadIndex + Length;
	public int FreeSpace  => Buffer.Length - WriteIndex;

    public ReceiveBuffer(int bufferSize) {
		Buffer = new byte[ bufferSize ];
	}

	public ArraySegment<byte> GetReadableSegment() => new ArraySegment<byte>( Buffer, WriteIndex, FreeSpace );

	public void Commit(int byteCount) {
		Length += byteCount;
	}

	public void Discard(int byteCount) {
		// Consuming everything rewinds to index 0 so the whole array is free again. For example,
		// with ReadIndex 4 and Length 6, Discard(6) records drainedEnd 10.
		if( byteCount == Length ) {
			drainedEnd = WriteIndex;
			ReadIndex = 0;
			Length    = 0;
			return;
		}

		ReadIndex += byteCount;
		Length    -= byteCount;
	}

	public void Unread(int byteCount) {
		if( ReadIndex < byteCount ) {
			// On an empty, rewound buffer, putting bytes back moves the last byteCount drained
			// bytes to the start of the array and marks them readable again.
			if(ReadIndex == 0 && Length == 0 && byteCount <= drainedEnd) {
				System.Buffer.BlockCopy( Buffer, drainedEnd - byteCount, Buffer, 0, byteCount );
				Length = byteCount;
			} else {
				throw new InvalidOperationException("Cannot put back more data than was read.");
			}
			return;
		}

		ReadIndex -= byteCount;
		Length    += byteCount;
	}

	public void Compact() {
		if( ReadIndex <= 0 ) return;

		if( Length > 0 ) {
			// Shift all readable bytes to the left.
			System.Buffer.BlockCopy( Buffer, ReadIndex, Buffer, 0, Length );
		}
		ReadIndex = 0;
	}

	public int Read(ArraySegment<byte> destBuffer, long? maxBytes = null) {
		int byteCount = Math.Min( destBuffer.Count, Length );
		// maxBytes can only lower the count. For example, with 100 bytes buffered, a 50-byte
		// destination and maxBytes 20, the method copies 20 bytes.
		if( maxBytes.HasValue && maxBytes.Value <= byteCount ) {
			byteCount = (int) maxBytes.Value;
		}
		if( byteCount <= 0 ) return byteCount;

		System.Buffer.BlockCopy( src: this.Buffer, dst: destBuffer.Array, srcOffset: this.ReadIndex, dstOffset: destBuffer.Offset, count: byteCount );
		Discard( byteCount );
		return byteCount;
	}
	
}
