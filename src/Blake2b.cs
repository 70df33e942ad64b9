/*
 * Computes BLAKE2b digests, keyed or unkeyed, either in one call or through an Initialize, Update,
 * Finish sequence over a shared Blake2bState. Initialize mixes the output and key lengths into the
 * chain words and rents a 128-byte block buffer. Update compresses full blocks but always keeps
 * the last block buffered. Finish can then compress that block with the final flag set. Callers
 * must release the rented buffer with ReturnBuffer once done, as ComputeHash does.
 */
using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

internal static class Blake2b
{
    public static readonly byte[] EmptyBytes;

    public const string BigEndianMessage = "Blake2b is not supported on big endian platforms.";

    private const int BlockSize = 128;
    private const int MaxHashSize = 64;
    private const int MaxKeySize = 64;
    private const int Rounds = 12;

    private const ulong IV0 = 7640891576956012808ul;
    private const ulong IV1 = 13503953896175478587ul;
    private const ulong IV2 = 4354685564936845355ul;
    private const ulong IV3 = 11912009170470909681ul;
    private const ulong IV4 = 5840696475078001361ul;
    private const ulong IV5 = 11170449401992604703ul;
    private const ulong IV6 = 2270897969802886507ul;
    private const ulong IV7 = 6620516959819538809ul;

    private static readonly byte[] Sigma =
    {
        0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15,
        14, 10, 4, 8, 9, 15, 13, 6, 1, 12, 0, 2, 11, 7, 5, 3,
        11, 8, 12, 0, 5, 2, 15, 13, 10, 14, 3, 6, 7, 1, 9, 4,
        7, 9, 3, 1, 13, 12, 11, 14, 2, 6, 5, 10, 4, 0, 15, 8,
        9, 0, 5, 7, 2, 4, 10, 15, 14, 1, 11, 12, 6, 8, 3, 13,
        2, 12, 6, 10, 0, 11, 8, 3, 4, 13, 7, 5, 15, 14, 1, 9,
        12, 5, 1, 15, 14, 13, 4, 10, 0, 7, 6, 3, 9, 2, 8, 11,
        13, 11, 7, 14, 12, 1, 3, 9, 5, 0, 15, 4, 8, 6, 2, 10,
        6, 15, 14, 9, 11, 3, 0, 8, 12, 2, 13, 7, 1, 4, 10, 5,
        10, 2, 8, 4, 7, 6, 1, 5, 15, 11, 9, 14, 3, 12, 13, 0,
    };

    /// <summary>
    /// Byte blocks are reinterpreted as ulong words and the state is copied out as raw bytes, so
    /// both rely on little-endian order; big-endian platforms are rejected here, before any hashing
    /// method runs.
    /// </summary>
    static Blake2b()
    {
        EmptyBytes = new byte[0];
        if (!BitConverter.IsLittleEndian)
            throw new NotSupportedException(BigEndianMessage);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static void ComputeHash(Span<byte> input, Span<byte> key, Span<byte> output)
    {
        // Initialize rejects an output length outside 1..64 before any buffer is rented, so an
        // empty output never reaches Finish.
        Blake2bState state = Initialize(key, output.Length);
        try
        {
            Update(ref state, input);
            Finish(ref state, output);
        }
        finally
        {
            // Runs even if Update or Finish throws, so the pooled buffer is always cleared and
            // returned.
            state.ReturnBuffer();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static Blake2bState Initialize(Span<byte> key, int outputHashSizeInBytes)
    {
        if (outputHashSizeInBytes < 1 || outputHashSizeInBytes > MaxHashSize)
            throw new ArgumentOutOfRangeException(nameof(outputHashSizeInBytes));

        if (key.Length > MaxKeySize)
            throw new ArgumentOutOfRangeException(nameof(key));

        var words = new StateWords(IV0, IV1, IV2, IV3, IV4, IV5, IV6, IV7);
        // Puts the output length in the low byte and the key length in the second byte, combined
        // with a fixed constant; for a 32-byte key and 64-byte output this is 0x01010000 ^ 0x2000
        // ^ 0x40 = 0x01012040.
        words.Word0 ^= (ulong)(0x01010000 ^ (key.Length << 8) ^ outputHashSizeInBytes);

        var state = new Blake2bState(words, outputHashSizeInBytes, 0ul, 0ul);

        // The key fills a whole block, zero-padded because the rented buffer was cleared, and is
        // marked full so it is hashed as the first block; with no further data, Finish compresses
        // it as the final block.
        if (!key.IsEmpty)
        {
            key.CopyTo(state.BlockSpan);
            state.BufferedCount = BlockSize;
        }

        return state;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static void Update(ref Blake2bState state, ReadOnlySpan<byte> data)
    {
        if (data.Length == 0)
            return;

        Span<byte> block = state.BlockSpan;

        // A block left full by an earlier call can be compressed now, since more data proves it is
        // not the last block.
        if (state.BufferedCount == BlockSize)
        {
            IncrementCounter(ref state, BlockSize);
            Compress(MemoryMarshal.Cast<byte, ulong>(block), ref state, ref state.State, 0ul);
            state.BufferedCount = 0;
        }

        if (state.BufferedCount != 0)
        {
            int free = BlockSize - state.BufferedCount;
            Span<byte> tail = block.Slice(state.BufferedCount);

            if (data.Length <= free)
            {
                data.CopyTo(tail);
                state.BufferedCount += data.Length;
                return;
            }

            data.Slice(0, free).CopyTo(tail);
            IncrementCounter(ref state, BlockSize);
            Compress(MemoryMarshal.Cast<byte, ulong>(block), ref state, ref state.State, 0ul);
            data = data.Slice(free);
            state.BufferedCount = 0;
        }

        // Splits into 128-byte blocks. An exact multiple holds one block back so Finish can flag
        // it: 256 fresh bytes give 2 blocks and 0 left, adjusted to compress 1 and buffer 128.
        int fullBlocks = data.Length >> 7;
        int remainder = data.Length & (BlockSize - 1);
        if (remainder == 0 && fullBlocks > 0)
        {
            remainder = BlockSize;
            fullBlocks--;
        }

        // Truncates any trailing partial word, which is fine because the loop reads only whole
        // 16-word blocks.
        ReadOnlySpan<ulong> words = MemoryMarshal.Cast<byte, ulong>(data);
        for (int i = 0; i < fullBlocks; i++)
        {
            ReadOnlySpan<ulong> message = words.Slice(0, 16);
            words = words.Slice(16);
            IncrementCounter(ref state, BlockSize);
            Compress(message, ref state, ref state.State, 0ul);
        }

        if (remainder > 0)
        {
            // BufferedCount is zero here, because it was either zero on entry or reset after a
            // compression above.
            data.Slice(data.Length - remainder).CopyTo(block);
            state.BufferedCount += remainder;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public static void Finish(ref Blake2bState state, Span<byte> output)
    {
        Span<byte> block = state.BlockSpan;

        // The counter counts only real bytes, so a final block holding 5 bytes adds 5 and not 128.
        IncrementCounter(ref state, (ulong)state.BufferedCount);
        // Zero-pads the unused tail so stale bytes from earlier blocks are not hashed.
        block.Slice(state.BufferedCount).Clear();
        Compress(MemoryMarshal.Cast<byte, ulong>(block), ref state, ref state.State, ulong.MaxValue);

        // Copies the first output.Length bytes of the chain words; the little-endian check makes
        // this the words' byte order.
        Unsafe.CopyBlockUnaligned(ref output[0], ref state.State.FirstByte, (uint)output.Length);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void IncrementCounter(ref Blake2bState state, ulong count)
    {
        state.CounterLow += count;
        if (state.CounterLow < count)
            state.CounterHigh++;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static void Compress(ReadOnlySpan<ulong> message, ref Blake2bState state, ref StateWords hash, ulong finalFlag)
    {
        // The working vector takes the chain words in its first half and the constants in its
        // second half, with the byte counter mixed into words 12 and 13. The final flag goes into
        // word 14; it is all ones only when Finish calls this.
        Span<ulong> v = stackalloc ulong[16];

        v[0] = hash.Word0;
        v[1] = hash.Word1;
        v[2] = hash.Word2;
        v[3] = hash.Word3;
        v[4] = hash.Word4;
        v[5] = hash.Word5;
        v[6] = hash.Word6;
        v[7] = hash.Word7;
        v[8] = IV0;
        v[9] = IV1;
        v[10] = IV2;
        v[11] = IV3;
        v[12] = IV4 ^ state.CounterLow;
        v[13] = IV5 ^ state.CounterHigh;
        v[14] = IV6 ^ finalFlag;
        v[15] = IV7;

        for (int round = 0; round < Rounds; round++)
        {
            // Sigma holds ten 16-entry rows, so rounds 10 and 11 reuse rows 0 and 1. Each row
            // chooses which message words feed which mix.
            ReadOnlySpan<byte> s = Sigma.AsSpan(round % 10 * 16, 16);

            // The first four mixes work on the columns of the 4x4 vector, and the last four work
            // on its diagonals.
            Mix(v, 0, 4, 8, 12, message[s[0]], message[s[1]]);
            Mix(v, 1, 5, 9, 13, message[s[2]], message[s[3]]);
            Mix(v, 2, 6, 10, 14, message[s[4]], message[s[5]]);
            Mix(v, 3, 7, 11, 15, message[s[6]], message[s[7]]);
            Mix(v, 0, 5, 10, 15, message[s[8]], message[s[9]]);
            Mix(v, 1, 6, 11, 12, message[s[10]], message[s[11]]);
            Mix(v, 2, 7, 8, 13, message[s[12]], message[s[13]]);
            Mix(v, 3, 4, 9, 14, message[s[14]], message[s[15]]);
        }

        // Folds both halves of the working vector back into the chain words, which carry the
        // result to the next block.
        hash.Word0 ^= v[0] ^ v[8];
        hash.Word1 ^= v[1] ^ v[9];
        hash.Word2 ^= v[2] ^ v[10];
        hash.Word3 ^= v[3] ^ v[11];
        hash.Word4 ^= v[4] ^ v[12];
        hash.Word5 ^= v[5] ^ v[13];
        hash.Word6 ^= v[6] ^ v[14];
        hash.Word7 ^= v[7] ^ v[15];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Mix(Span<ulong> v, int a, int b, int c, int d, ulong x, ulong y)
    {
        v[a] += v[b] + x;
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 32);
        v[c] += v[d];
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 24);
        v[a] += v[b] + y;
        v[d] = BitOperations.RotateRight(v[d] ^ v[a], 16);
        v[c] += v[d];
        v[b] = BitOperations.RotateRight(v[b] ^ v[c], 63);
    }

    internal struct Blake2bState
    {
        public StateWords State;
        public int OutputSize;
        public ulong CounterLow;
        public ulong CounterHigh;
        public Memory<byte> Block;
        public int BufferedCount;
        private byte[] _buffer;

        public Blake2bState(StateWords state, int outputSize, ulong counterLow, ulong counterHigh)
        {
            State = state;
            OutputSize = outputSize;
            CounterLow = counterLow;
            CounterHigh = counterHigh;
            // The pool may return a longer array, so all of it is zeroed and Block is sliced to
            // exactly 128 bytes.
            _buffer = ArrayPool<byte>.Shared.Rent(BlockSize);
            Array.Clear(_buffer, 0, _buffer.Length);
            Block = _buffer.AsMemory().Slice(0, BlockSize);
            BufferedCount = 0;
        }

        public Span<byte> BlockSpan => Block.Span;

        public void ReturnBuffer()
        {
            byte[] buffer = _buffer;
            if (buffer == null)
                return;

            // Swaps the field to null atomically, so repeated calls on the same instance return
            // the array only once.
            buffer = Interlocked.CompareExchange(ref _buffer, null, buffer);
            if (buffer == null)
                return;

            // Wipes key and message bytes before the array goes back to the shared pool.
            Array.Clear(buffer, 0, buffer.Length);
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 64)]
    internal struct StateWords
    {
        [FieldOffset(0)]
        public byte FirstByte;
        [FieldOffset(0)]
        public ulong Word0;
        [FieldOffset(8)]
        public ulong Word1;
        [FieldOffset(16)]
        public ulong Word2;
        [FieldOffset(24)]
        public ulong Word3;
        [FieldOffset(32)]
        public ulong Word4;
        [FieldOffset(40)]
        public ulong Word5;
        [FieldOffset(48)]
        public ulong Word6;
        [FieldOffset(56)]
        public ulong Word7;

        public StateWords(ulong word0, ulong word1, ulong word2, ulong word3, ulong word4, ulong word5, ulong word6, ulong word7)
        {
            // Every field must be assigned; the Word0 assignment that follows overwrites this
            // byte.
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
}
