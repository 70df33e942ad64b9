namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Provides services common to message-digest algorithms (MD5, MD4, MD2).
	/// </summary>
	/// <seealso cref="T:System.IDisposable" />
	internal abstract class MessageDigestAlgorithm : IHashAlgorithm, System.IDisposable
	{
		/// <summary>RegA.</summary>
		protected uint _stateA;
		/// <summary>RegB.</summary>
		protected uint _stateB;
		/// <summary>RegC.</summary>
		protected uint _stateC;
		/// <summary>RegD.</summary>
		protected uint _stateD;
		/// <summary>Temp 512 bit buffer.</summary>
		protected uint[] _blockWords;
		/// <summary>Current (input) block.</summary>
		protected byte[] _buffer;
		/// <summary>Current offset in input block.</summary>
		protected int _offset;
		/// <summary>Total number of processed bits.</summary>
		protected long _count;

		/// <summary>
		/// Processes a single 512 bit block. This method is used internally by <see cref="M:Rebex.Security.Cryptography.MessageDigestAlgorithm.Process(System.Byte[],System.Int32,System.Int32)" /> and must be implemented in all inherited classes.
		/// </summary>
		/// <param name="buffer">Input buffer to be processed.</param>
		/// <param name="offset">Offset in the input buffer to be processed.</param>
		protected abstract void Update(byte[] buffer, int offset);

		/// <summary>
		/// Initializes a new instance of <see cref="T:Rebex.Security.Cryptography.MessageDigestAlgorithm" />.
		/// </summary>
		public MessageDigestAlgorithm()
		{
			this._blockWords = new uint[16];
			this._buffer = new byte[64];
			// Every new instance starts from the same state that Reset restores.
			this.Reset();
		}

		/// <summary>
		/// Resets the internal states and prepares the object for next use.
		/// </summary>
		public void Reset()
		{
			// These are the initial chaining values. Every digest, including that of empty input,
			// depends on them.
			this._stateA = 1732584193U;
			this._stateB = 4023233417U;
			this._stateC = 2562383102U;
			this._stateD = 271733878U;
			this._count = 0L;
			this._offset = 0;
		}

		/// <summary>
		/// Process the input byte array of the specified count at the specified offset.
		/// </summary>
		/// <param name="buffer">The input byte array.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="count">The number of bytes to process.</param>
		public void Process(byte[] buffer, int offset, int count)
		{
			if (count == 0)
				return;
			// The count is kept in bits; for example, 100 bytes adds 800. The full 64 bits are
			// written into the final block.
			this._count += (long)count << 3;
			if (this._offset > 0)
			{
				// The bytes are only appended if they leave the partial block still short. If they
				// fill it exactly, execution falls through so the block gets compressed.
				if (count < this._buffer.Length - this._offset)
				{
					System.Array.Copy(buffer, offset, this._buffer, this._offset, count);
					this._offset += count;
					return;
				}
				int length = this._buffer.Length - this._offset;
				System.Array.Copy(buffer, offset, this._buffer, this._offset, length);
				// For example, with 60 bytes buffered and 10 new ones, 4 bytes complete this block
				// and the remaining 6 stay buffered.
				this.Update(this._buffer, 0);
				offset += length;
				this._offset = 0;
				count -= length;
			}
			// Full blocks are hashed straight from the caller's array without copying.
			while (count >= this._buffer.Length)
			{
				this.Update(buffer, offset);
				offset += this._buffer.Length;
				count -= this._buffer.Length;
			}
			if (count <= 0)
				return;
			System.Array.Copy(buffer, offset, this._buffer, 0, count);
			// _offset is always 0 at this point, so this records the tail length.
			this._offset += count;
		}

		/// <summary>
		/// Finalizes the hash computation and returns the result.
		/// </summary>
		/// <returns>The resulting hash.</returns>
		public byte[] GetHash()
		{
			// The 0x80 padding byte is always appended, even for empty input.
			this._buffer[this._offset++] = 128;
			// If the padding byte leaves fewer than 8 bytes free, the length cannot fit in this
			// block. For example, 56 buffered bytes become 57, so an extra zero-filled block is
			// compressed.
			if (this._offset > 56)
			{
				if (this._offset < this._buffer.Length)
					System.Array.Clear(this._buffer, this._offset, this._buffer.Length - this._offset);
				this.Update(this._buffer, 0);
				// Only bytes 0 to 55 need clearing, because the length overwrites bytes 56 to 63.
				System.Array.Clear(this._buffer, 0, 56);
			}
			else if (this._offset < 56)
				System.Array.Clear(this._buffer, this._offset, 56 - this._offset);
			// The bit count is stored low word first, as two little-endian words.
			WriteUInt32(this._buffer, 56, (uint)this._count);
			WriteUInt32(this._buffer, 60, (uint)(this._count >> 32));
			// State is not reset here; Reset must be called before this object is used again.
			this.Update(this._buffer, 0);
			byte[] array = new byte[16];
			WriteUInt32(array, 0, this._stateA);
			WriteUInt32(array, 4, this._stateB);
			WriteUInt32(array, 8, this._stateC);
			WriteUInt32(array, 12, this._stateD);
			return array;
		}

		/// <summary>
		/// Writes an unsigned 32-bit integer to a byte array. Any existing values are overwritten.
		/// </summary>
		/// <param name="array">The byte array.</param>
		/// <param name="offset">The position in byte array where the value is written.</param>
		/// <param name="value">The value to write.</param>
		protected static void WriteUInt32(byte[] array, int offset, uint value)
		{
			// Writes the value least significant byte first, whatever the host's byte order.
			array[offset] = (byte)value;
			array[offset + 1] = (byte)(value >> 8);
			array[offset + 2] = (byte)(value >> 16);
			array[offset + 3] = (byte)(value >> 24);
		}

		/// <summary>
		/// Converts a byte array to an unsigned 32-bit integer.
		/// </summary>
		/// <param name="array">The byte array.</param>
		/// <param name="offset">The position in array to start conversion.</param>
		protected static uint ConvertToUInt32(byte[] array, int offset) => !System.BitConverter.IsLittleEndian ? (uint)array[offset] | (uint)array[offset + 1] << 8 | (uint)array[offset + 2] << 16 | (uint)array[offset + 3] << 24 : System.BitConverter.ToUInt32(array, offset);

		/// <summary>
		/// Computes the value of a number rotated left by the specified count of positions.
		/// </summary>
		/// <param name="value">The value to rotate.</param>
		/// <param name="bits">The number of bits.</param>
		/// <returns>
		/// The value of <paramref name="value">value</paramref> rotated left by <paramref name="bits">bits</paramref>.
		/// </returns>
		public static uint CyclicLeftShift(uint value, int bits) => value << bits | value >> 32 - bits;

		/// <summary>
		/// Gets a number that represents the internal hash size in bits.
		/// </summary>
		public int HashSize => 128;

		/// <summary>
		/// Releases the unmanaged resources used by the <see cref="T:Rebex.Security.Cryptography.MessageDigestAlgorithm"></see> class.
		/// </summary>
		public void Dispose() => this.Reset();
	}
}
