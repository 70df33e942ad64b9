/*
 * Computes the reflected CRC-32 (polynomial 0xEDB88320, start 0xFFFFFFFF, inverted output) as a
 * HashAlgorithm. Bytes can come from single calls, arrays or streams, and all of them feed the
 * same running crc field until Initialize or Reset restores the start value.
 */
using System;
using System.Security.Cryptography;

	sealed class Crc32Hash : HashAlgorithm, IHashAlgorithm {
		private static readonly uint[] table;
		private uint crc;
		/// <summary>
		/// Each entry is its index shifted right eight times, with the polynomial XORed in whenever
		/// a 1 bit drops out; for example, index 1 yields 0x77073096.
		/// </summary>
		static Crc32Hash() { table = new uint[256]; for (int i = 0; i < 256; i++) { int index = i; uint value = (uint)index; for (int j = 0; j < 8; j++) { uint bit = value & 1; value >>= 1; if (bit != 0) value ^= 0xEDB88320; } table[i] = value; } }
		public Crc32Hash() { Initialize(); }
		/// <summary>
		/// The getter inverts the running value, and the setter inverts it back, so assigning a
		/// previously read Checksum resumes from that point. The (uint) cast keeps only the low 32
		/// bits.
		/// </summary>
		public long Checksum { get { return ~crc; } set { crc = ~(uint)value; } }
		public override int HashSize { get { return 32; } }
		public byte[] GetHash() { return HashFinal(); }
		public override void Initialize() { crc = 0xFFFFFFFF; }
		/// <summary>
		/// &amp; binds tighter than ^, so the table index is value XOR the low byte of crc.
		/// </summary>
		public void UpdateByte(byte value) { crc = crc >> 8 ^ table[value ^ (int)crc & 0xFF]; }
		public void Process(byte[] data, int offset, int count) { HashCore(data, offset, count); }
		public void ProcessBuffer(byte[] buffer) { Process(buffer, 0, buffer.Length); }
		/// <summary>
		/// Reads 1024-byte chunks until Read returns 0, then stops at end of stream.
		/// </summary>
		public void ProcessStream(System.IO.Stream stream) { var buffer = new byte[1024]; while (true) { var read = stream.Read(buffer, 0, buffer.Length); if (read == 0) break; Process(buffer, 0, read); } }
		/// <summary>
		/// Stops after length bytes, or earlier if the stream ends first; the Math.Min result never
		/// exceeds 1024, so the int cast is lossless.
		/// </summary>
		public void ProcessStreamPart(System.IO.Stream stream, long length) { var buffer = new byte[1024]; while (length > 0) { var toRead = (int)Math.Min(length, buffer.Length); var read = stream.Read(buffer, 0, toRead); if (read == 0) break; length -= read; Process(buffer, 0, read); } }
		public void Reset() => Initialize();

		protected override void HashCore(byte[] data, int offset, int count) {
			for (int i = 0; i < count; i++) { crc = crc >> 8 ^ table[data[offset++] ^ (int)crc & 0xFF]; }
		}
		protected override byte[] HashFinal() {
			var result = new byte[4];
			// HashFinal only reads crc, so GetHash can be called repeatedly and later Process
			// calls continue the same checksum.
			var checksum = Checksum;
			ByteArrayHelper.vvo(result, 0, (int)checksum);
			return result;
		}
	}
