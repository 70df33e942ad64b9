/*
 * Implements a 64-byte-block stream cipher that mixes sixteen state words with ten double rounds
 * of add-rotate-xor steps and adds the starting state back to form each key-stream block.
 * ProcessBlocks XORs that key stream over the input, first a word at a time and then byte by byte
 * for any trailing partial word. GenerateOneTimeKey runs the same block function but keeps only
 * its first 32 bytes. Both paths increment state12 after every block, so the order of calls
 * decides which stream position each one gets. Dispose zeroes all of this state.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

internal partial class BlockStreamCipher : CipherBase
{
    /// <summary>
    /// Holds the 32 bytes kept as a one-time key. FirstByte overlaps Word0 at offset 0 only so that
    /// the whole block can be addressed as a byte ref for a 32-byte copy.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32, Pack = 1)]
    private struct KeyBlock
    {
        [FieldOffset(00)] public byte FirstByte;
        [FieldOffset(00)] public uint Word0;
        [FieldOffset(04)] public uint Word1;
        [FieldOffset(08)] public uint Word2;
        [FieldOffset(12)] public uint Word3;
        [FieldOffset(16)] public uint Word4;
        [FieldOffset(20)] public uint Word5;
        [FieldOffset(24)] public uint Word6;
        [FieldOffset(28)] public uint Word7;

        public KeyBlock(uint word0, uint word1, uint word2, uint word3, uint word4, uint word5, uint word6, uint word7)
        {
            // Assigned only because a struct constructor must set every field; the Word0 write
            // below overwrites this same byte.
            FirstByte = 0;

            Word0 = word0;
            Word1 = word1;
            Word2 = word2;
            Word3 = word3;
            Word4 = word4;
            Word5 = word5;
            Word6 = word6;
            Word7 = word7;
        }
    }

    /// <summary>
    /// Sixteen words whose first 32 bytes overlap a KeyBlock, so once the bytes are reordered the
    /// first eight words can be read out as a KeyBlock in one assignment.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 64, Pack = 1)]
    private struct WordBlock
    {
        [FieldOffset(00)] public EndianWord Word0;
        [FieldOffset(04)] public EndianWord Word1;
        [FieldOffset(08)] public EndianWord Word2;
        [FieldOffset(12)] public EndianWord Word3;
        [FieldOffset(16)] public EndianWord Word4;
        [FieldOffset(20)] public EndianWord Word5;
        [FieldOffset(24)] public EndianWord Word6;
        [FieldOffset(28)] public EndianWord Word7;
        [FieldOffset(32)] public EndianWord Word8;
        [FieldOffset(36)] public EndianWord Word9;
        [FieldOffset(40)] public EndianWord Word10;
        [FieldOffset(44)] public EndianWord Word11;
        [FieldOffset(48)] public EndianWord Word12;
        [FieldOffset(52)] public EndianWord Word13;
        [FieldOffset(56)] public EndianWord Word14;
        [FieldOffset(60)] public EndianWord Word15;

        [FieldOffset(00)] public KeyBlock AsKeyBlock;

        public WordBlock(uint word0, uint word1, uint word2, uint word3, uint word4, uint word5, uint word6, uint word7, uint word8, uint word9, uint word10, uint word11, uint word12, uint word13, uint word14, uint word15)
        {
            // Zeroes the struct first so that every field, including the overlapping AsKeyBlock,
            // is definitely assigned before the words are set.
            this = default(WordBlock);

            Word0.SetWordOrder(word0);
            Word1.SetWordOrder(word1);
            Word2.SetWordOrder(word2);
            Word3.SetWordOrder(word3);
            Word4.SetWordOrder(word4);
            Word5.SetWordOrder(word5);
            Word6.SetWordOrder(word6);
            Word7.SetWordOrder(word7);
            Word8.SetWordOrder(word8);
            Word9.SetWordOrder(word9);
            Word10.SetWordOrder(word10);
            Word11.SetWordOrder(word11);
            Word12.SetWordOrder(word12);
            Word13.SetWordOrder(word13);
            Word14.SetWordOrder(word14);
            Word15.SetWordOrder(word15);
        }
    }

    /// <summary>
    /// Four bytes overlapping one uint, so a value stored through SetWordOrder sits in memory in
    /// little-endian byte order on any host.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 4, Pack = 1)]
    private struct EndianWord
    {
        [FieldOffset(0)] public byte Byte0;
        [FieldOffset(1)] public byte Byte1;
        [FieldOffset(2)] public byte Byte2;
        [FieldOffset(3)] public byte Byte3;

        [FieldOffset(0)] public uint Value;

        public EndianWord(byte byte0, byte byte1, byte byte2, byte byte3)
        {
            this = default(EndianWord);

            Byte0 = byte0;
            Byte1 = byte1;
            Byte2 = byte2;
            Byte3 = byte3;
        }

        public EndianWord(uint word)
        {
            this = default(EndianWord);

            SetWordOrder(word);
        }

        /// <summary>
        /// On little-endian hosts the word is stored unchanged. Otherwise the two masked rotations
        /// swap its bytes, e.g. 0x11223344 gives 0x00330011 | 0x44002200 = 0x44332211.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        public void SetWordOrder(uint word) => Value = BitConverter.IsLittleEndian ? word : RotateLeft8(word & 0xFF00FF00u) | RotateRight8(word & 0x00FF00FFu);

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        private static uint RotateRight8(uint lsw) => lsw >> 8 | lsw << 24;

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        private static uint RotateLeft8(uint msw) => msw << 8 | msw >> 24;

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        public static implicit operator EndianWord(uint value) => new EndianWord(value);
        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        public static implicit operator uint(EndianWord value) => value.Value;
    }

    /// <summary>
    /// Reads little-endian uint words from a byte array whatever the host byte order.
    /// </summary>
    private struct WordReader
    {
        private byte[] bytes;

        public WordReader(byte[] bytes) => this.bytes = bytes;

        public uint this[int index] { get {
            // Turns the word index into a byte offset; bytes 01 02 03 04 at that offset yield
            // 0x04030201. Reading past the end of the array throws IndexOutOfRangeException.
            index *= 4;
            return (uint) (bytes[index++] | bytes[index++] << 8) | (uint) bytes[index++] << 16 | (uint) bytes[index] << 24;
        }}

        /// <summary>
        /// Reads words 0 to 2 into stack memory and then copies them out; CopyTo throws if
        /// destination holds fewer than three elements.
        /// </summary>
        public unsafe void CopyFirstThreeWords(Span<uint> destination)
        {
            uint* words = stackalloc uint[3];
            words[0] = this[0];
            words[1] = this[1];
            words[2] = this[2];
            new Span<uint>(words, 3).CopyTo(destination);
        }

        /// <summary>
        /// Same as above for words 0 to 7; destination needs at least eight elements.
        /// </summary>
        public unsafe void CopyFirstEightWords(Span<uint> destination)
        {
            uint* words = stackalloc uint[8];
            words[0] = this[0];
            words[1] = this[1];
            words[2] = this[2];
            words[3] = this[3];
            words[4] = this[4];
            words[5] = this[5];
            words[6] = this[6];
            words[7] = this[7];
            new Span<uint>(words, 8).CopyTo(destination);
        }
    }

    /// <summary>
    /// The sixteen-word input to every block. state12 works as the block counter and is the only
    /// word changed when a block is generated.
    /// </summary>
    private uint state00;
    private uint state01;
    private uint state02;
    private uint state03;
    private uint state04;
    private uint state05;
    private uint state06;
    private uint state07;
    private uint state08;
    private uint state09;
    private uint state10;
    private uint state11;
    private uint state12;
    private uint state13;
    private uint state14;
    private uint state15;
    /// <summary>
    /// The first eight mixed words of the most recent key-generation block, in little-endian byte
    /// order.
    /// </summary>
    private KeyBlock oneTimeKey;

    /// <summary>
    /// Calls hpk before voy. Both receive the key and nonce, and only voy gets the starting
    /// counter.
    /// </summary>
    public BlockStreamCipher(byte[] key, byte[] nonce, int counter)
    {
        hpk(key, nonce);
        voy(key, nonce, counter, true);
    }

    public virtual bool CanTransformMultipleBlocks => true;

    public virtual bool CanReuseTransform => true;

    public int TransformBlocks(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        // Only whole 64-byte blocks are accepted here, while TransformToNew and ProcessBlocks also
        // handle a partial tail.
        if (inputCount % 64 > 0) throw new ArgumentException("inputCount must be divisible by " + kwg.ToString());
        return ProcessBlocks(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    }

    public byte[] TransformToNew(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        // Sized to inputCount, because the key stream is XORed byte for byte and never changes the
        // length.
        byte[] result = new byte[inputCount];
        ProcessBlocks(inputBuffer, inputOffset, inputCount, result, 0);
        return result;
    }

    public override int ProcessBlocks(byte[] input, int inOff, int inLen, byte[] output, int outOff)
    {
        // hpl gets the same arguments before the key stream is applied; the return value is always
        // inLen.
        hpl(input, inOff, inLen, output, outOff);
        ApplyKeyStream(input, inOff, inLen, output, outOff, false);
        return inLen;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void ApplyKeyStream(byte[] input, int inOff, int remainingBytes, byte[] output, int outOff, bool generateKey)
    {
        // remainingBytes mod 4, i.e. the bytes left after the last whole word, which are handled
        // one at a time at the end.
        int size = remainingBytes & (sizeof(uint) - 1); // get remainder in the block
        int wordBytes = remainingBytes - size;
        // A null input, as GenerateOneTimeKey passes, asks for exactly one full 16-word block.
        int wordCount = input == null ? 16 : wordBytes >> 2; // get how many words we need to process
        // Zero bytes: return without advancing the counter.
        if (wordCount == 0 && size == 0) return;

        int inTail = inOff + wordBytes;
        int outTail = outOff + wordBytes;
        // Cast drops any partial trailing word; those bytes are reached through input and output
        // at inTail and outTail instead. Words are XORed in host byte order.
        Span<uint> inputWords = MemoryMarshal.Cast<byte, uint>(new Span<byte>(input, inOff, remainingBytes));
        Span<uint> outputWords = MemoryMarshal.Cast<byte, uint>(new Span<byte>(output, outOff, remainingBytes));
        // Holds one 64-byte key-stream block and is reused on every pass.
        Span<uint> keyStream = stackalloc uint[16];

        // i and j are word positions in input and output, and they carry across blocks.
        var i = 0;
        var j = 0;
        // Each pass makes one block. For 70 bytes, size is 2 and wordCount 17: pass one XORs 16
        // words, and pass two XORs one word and then two tail bytes taken from the low bytes of
        // keyStream[1].
        while (wordCount > 0 || size > 0)
        {
            // The rounds work on copies, so the saved state stays intact for the addition after
            // the rounds and for the next block.
            uint x00 = state00;
            uint x01 = state01;
            uint x02 = state02;
            uint x03 = state03;
            uint x04 = state04;
            uint x05 = state05;
            uint x06 = state06;
            uint x07 = state07;
            uint x08 = state08;
            uint x09 = state09;
            uint x10 = state10;
            uint x11 = state11;
            uint x12 = state12;
            uint x13 = state13;
            uint x14 = state14;
            uint x15 = state15;

            // Each iteration is a column round over (0,4,8,12) to (3,7,11,15), then a diagonal
            // round over (0,5,10,15), (1,6,11,12), (2,7,8,13) and (3,4,9,14), rotating by 16, 12,
            // 8 and 7 bits.
            for (int round = 0; round < 10; round++)
            {
                x00 += x04; x12 ^= x00; x12 = x12 << 16 | x12 >> 16;
                x08 += x12; x04 ^= x08; x04 = x04 << 12 | x04 >> 20;
                x00 += x04; x12 ^= x00; x12 = x12 << 8 | x12 >> 24;
                x08 += x12; x04 ^= x08; x04 = x04 << 7 | x04 >> 25;

                x01 += x05; x13 ^= x01; x13 = x13 << 16 | x13 >> 16;
                x09 += x13; x05 ^= x09; x05 = x05 << 12 | x05 >> 20;
                x01 += x05; x13 ^= x01; x13 = x13 << 8 | x13 >> 24;
                x09 += x13; x05 ^= x09; x05 = x05 << 7 | x05 >> 25;

                x02 += x06; x14 ^= x02; x14 = x14 << 16 | x14 >> 16;
                x10 += x14; x06 ^= x10; x06 = x06 << 12 | x06 >> 20;
                x02 += x06; x14 ^= x02; x14 = x14 << 8 | x14 >> 24;
                x10 += x14; x06 ^= x10; x06 = x06 << 7 | x06 >> 25;

                x03 += x07; x15 ^= x03; x15 = x15 << 16 | x15 >> 16;
                x11 += x15; x07 ^= x11; x07 = x07 << 12 | x07 >> 20;
                x03 += x07; x15 ^= x03; x15 = x15 << 8 | x15 >> 24;
                x11 += x15; x07 ^= x11; x07 = x07 << 7 | x07 >> 25;

                x00 += x05; x15 ^= x00; x15 = x15 << 16 | x15 >> 16;
                x10 += x15; x05 ^= x10; x05 = x05 << 12 | x05 >> 20;
                x00 += x05; x15 ^= x00; x15 = x15 << 8 | x15 >> 24;
                x10 += x15; x05 ^= x10; x05 = x05 << 7 | x05 >> 25;

                x01 += x06; x12 ^= x01; x12 = x12 << 16 | x12 >> 16;
                x11 += x12; x06 ^= x11; x06 = x06 << 12 | x06 >> 20;
                x01 += x06; x12 ^= x01; x12 = x12 << 8 | x12 >> 24;
                x11 += x12; x06 ^= x11; x06 = x06 << 7 | x06 >> 25;

                x02 += x07; x13 ^= x02; x13 = x13 << 16 | x13 >> 16;
                x08 += x13; x07 ^= x08; x07 = x07 << 12 | x07 >> 20;
                x02 += x07; x13 ^= x02; x13 = x13 << 8 | x13 >> 24;
                x08 += x13; x07 ^= x08; x07 = x07 << 7 | x07 >> 25;

                x03 += x04; x14 ^= x03; x14 = x14 << 16 | x14 >> 16;
                x09 += x14; x04 ^= x09; x04 = x04 << 12 | x04 >> 20;
                x03 += x04; x14 ^= x03; x14 = x14 << 8 | x14 >> 24;
                x09 += x14; x04 ^= x09; x04 = x04 << 7 | x04 >> 25;
            }

            // Adding the starting state back to the mixed words gives the key-stream block.
            x00 += state00;
            x01 += state01;
            x02 += state02;
            x03 += state03;
            x04 += state04;
            x05 += state05;
            x06 += state06;
            x07 += state07;
            x08 += state08;
            x09 += state09;
            x10 += state10;
            x11 += state11;
            x12 += state12;
            x13 += state13;
            x14 += state14;
            x15 += state15;

            // Advances the block counter. Checked arithmetic throws OverflowException past
            // 0xFFFFFFFF instead of wrapping to 0.
            state12 = checked(state12 + 1);

            if (generateKey)
            {
                // On little-endian hosts the words are already in the needed byte order and are
                // stored directly; otherwise WordBlock swaps each word first. Either way only 32
                // bytes are kept, and the method returns after one block.
                if (BitConverter.IsLittleEndian)
                {
                    oneTimeKey = new KeyBlock(x00, x01, x02, x03, x04, x05, x06, x07);
                    return;
                }
                var words = new WordBlock(x00, x01, x02, x03, x04, x05, x06, x07, x08, x09, x10, x11, x12, x13, x14, x15);
                oneTimeKey = words.AsKeyBlock;
                return;
            }

            // One block covers at most 16 words; any remaining words wait for the next pass.
            int count = Math.Min(wordCount, 16);
            wordCount -= count;

            keyStream[0] = x00;
            keyStream[1] = x01;
            keyStream[2] = x02;
            keyStream[3] = x03;
            keyStream[4] = x04;
            keyStream[5] = x05;
            keyStream[6] = x06;
            keyStream[7] = x07;
            keyStream[8] = x08;
            keyStream[9] = x09;
            keyStream[10] = x10;
            keyStream[11] = x11;
            keyStream[12] = x12;
            keyStream[13] = x13;
            keyStream[14] = x14;
            keyStream[15] = x15;

            for (int k = 0; k < count; k++)
            {
                outputWords[j++] = inputWords[i++] ^ keyStream[k];
            }

            // A full block may still leave words or tail bytes, so the loop runs again. A short
            // block means all words are done.
            if (count == 16) continue;

            // The first unused key word supplies the tail bytes, lowest byte first. count is under
            // 16 here, so the index stays in range.
            uint tail = keyStream[count];
            while (size > 0)
            {
                output[outTail++] = (byte) (input[inTail++] ^ (byte) (tail & 0xFF));
                size--;
                tail >>= 8;
            }
        }
    }

    /// <summary>
    /// Calls voy with a null key and false, so only the nonce and counter are passed in.
    /// </summary>
    protected override void InitializeKey(byte[] nonce, int counter) => voy(null, nonce, counter, false);

    protected override void GenerateOneTimeKey(Span<byte> destination, nint length)
    {
        // Runs one block in key mode, which advances state12 once. The copy always writes 32
        // bytes, so destination must hold at least that many.
        ApplyKeyStream(null, 0, 0, null, 0, true);
        Unsafe.CopyBlockUnaligned(ref destination[0], ref oneTimeKey.FirstByte, (uint) Unsafe.SizeOf<KeyBlock>());
    }

    protected override void Dispose(bool disposing)
    {
        // State and the stored key are zeroed only when disposing is true; base disposal runs in
        // both cases.
        if (disposing)
        {
            state00 = 0;
            state01 = 0;
            state02 = 0;
            state03 = 0;
            state04 = 0;
            state05 = 0;
            state06 = 0;
            state07 = 0;
            state08 = 0;
            state09 = 0;
            state10 = 0;
            state11 = 0;
            state12 = 0;
            state13 = 0;
            state14 = 0;
            state15 = 0;
            oneTimeKey = default(KeyBlock);
        }
        base.Dispose(disposing);
    }
}
