/*
 * Computes a 16-byte Poly1305-style authenticator over a stream of bytes under a 32-byte key. The
 * first 16 key bytes are clamped into the multiplier r, and the last 16 are kept as the pad s.
 * Input flows from HashCore or AbsorbBytes into ProcessBytes, which holds at most one partial
 * 16-byte block in a pooled buffer and sends complete blocks through ProcessBlocks to
 * ProcessBlock. ProcessBlock adds each block to the accumulator h, multiplies by r and partially
 * reduces modulo 2^130-5. Finish absorbs any pending bytes, fully reduces h, adds s and caches the
 * tag. A key must be set first, because InitializeKey is where the buffer is rented.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

#pragma warning disable CS0675

internal class KeyedMessageHash : KeyedHashBase
{
    /// <summary>
    /// The clamped multiplier r, low and high 64 bits; _s0 and _s1 hold the pad added only at the
    /// end.
    /// </summary>
    private ulong _r0;
    private ulong _r1;
    private ulong _s0;
    private ulong _s1;
    /// <summary>
    /// Accumulator h as three limbs. _h0 and _h1 hold bits 0 to 127, and _h2 holds only the few
    /// bits above 128 that are left after each partial reduction.
    /// </summary>
    private ulong _h0;
    private ulong _h1;
    private ulong _h2;
    private byte[]? _buffer;
    private int _bufferSize;
    private bool _finalized;
    /// <summary>
    /// Cached result of the first Finish call, returned again on every later call until
    /// InitializeKey clears _finalized.
    /// </summary>
    private Tag128 _tag;

    public KeyedMessageHash() { }

    public KeyedMessageHash(Span<byte> key) => InitializeKey(key);

    public override void Initialize() { }

    public override bool IsFinalized => _finalized;

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    public override byte[] GetHash()
    {
        byte[] data = new byte[16];
        GetHash(data);
        return data;
    }

    public override void Reset() { }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    protected override void SetKey(Span<byte> key) => InitializeKey(key);
    protected override void AbsorbFinalBlock(ulong low, ulong high) => ProcessBlock(low, high, true);

    protected override void AbsorbBytes(byte[] data, int offset, int count, bool padBlock)
    {
        ProcessBytes(data, offset, count, padBlock);
    }

    private void ProcessBytes(byte[] data, int offset, int count, bool padBlock)
    {
        Span<byte> cache;

        Span<byte> input = data.AsSpan(offset, count);

        // True when pending plus new bytes fill at least one block. For example, 10 pending and 6
        // new gives 16.
        bool fullBlock = input.Length + _bufferSize >= 16;

        // With no full block and no padding requested, the bytes are only staged, so nothing
        // reaches the accumulator yet.
        if (!fullBlock && !padBlock)
        {
            input.CopyTo(_buffer.AsSpan(_bufferSize));
            _bufferSize += input.Length;
            return;
        }

        // Tops up the pending partial block first so that block order is kept. Example: with 10
        // pending and 40 new bytes, wrCount is 6, then 34 bytes remain for the steps below.
        if (fullBlock && _bufferSize > 0)
        {
            int wrCount = 16 - _bufferSize;

            cache = input[..wrCount];
            cache.CopyTo(_buffer.AsSpan(_bufferSize, wrCount));
            input = input[wrCount..];

            ProcessBlocks(_buffer.AsSpan(0, 16), true);
            // Zeroing matters because later partial blocks rely on the bytes after the tail being
            // zero.
            ClearBuffer(_buffer!);

            _bufferSize = 0;
        }

        // Bytes beyond the last whole block. For 34 remaining bytes this is 2, so 32 bytes go to
        // ProcessBlocks and 2 are kept.
        int remainder = input.Length & 0xF;

        if (input.Length >= 16)
            ProcessBlocks(input[..^remainder], true);

        if (remainder <= 0)
            return;

        cache = input[^remainder..];
        // The tail is appended after any bytes still pending in the buffer.
        cache.CopyTo(_buffer.AsSpan(_bufferSize));

        // Without padding the tail waits in the buffer. With padding it is processed as a full
        // zero-filled block with the high bit set, so short input counts as 16 bytes.
        if (!padBlock)
        {
            _bufferSize += remainder;
            return;
        }

        ProcessBlocks(_buffer.AsSpan(0, 16), true);
        ClearBuffer(_buffer!);
        _bufferSize = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    protected override void HashCore(byte[] array, int ibStart, int cbSize)
    {
        // Rejects a null array or a range outside it before anything touches the hash state.
        ArgumentValidator.ValidateArrayRange(array, nameof(array), ibStart, nameof(ibStart), cbSize, nameof(cbSize));
        AbsorbBytes(array, ibStart, cbSize, false);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    protected override byte[] HashFinal() => GetHash();

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    protected override void WriteTag(Span<byte> destination) => Finish(destination);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // CompareExchange lets only one caller take the buffer, so it is cleared and returned
            // to the pool at most once even if Dispose runs twice.
            byte[]? cache = _buffer;

            if (cache is not null && (cache = Interlocked.CompareExchange(ref _buffer, null, cache)) is not null)
            {
                ClearBuffer(cache);
                ArrayPool<byte>.Shared.Return(cache, false);
            }
        }

        base.Dispose(disposing);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void ClearBuffer(byte[] buffer) => Array.Clear(buffer, 0, buffer.Length);

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void InitializeKey(Span<byte> key)
    {
        int keySize = key.Length;

        // Exactly 32 bytes are needed: 16 for r and 16 for s.
        if (keySize != 32)
            throw new ArgumentException(KeySizeError, "key");

        // Reinterprets the key as four 64-bit words in the platform's byte order.
        Span<ulong> keyspan = MemoryMarshal.Cast<byte, ulong>(key);

        _finalized = false;
        // Clamping clears the top 4 bits of every 32-bit word of r and the low 2 bits of its upper
        // three words. This keeps the limb products in ProcessBlock small enough for the carry
        // handling there.
        _r0 = keyspan[0] & 0x0FFFFFFC_0FFFFFFFu;
        _r1 = keyspan[1] & 0x0FFFFFFC_0FFFFFFCu;
        _s0 = keyspan[2];
        _s1 = keyspan[3];
        _h0 = 0;
        _h1 = 0;
        _h2 = 0;
        _bufferSize = 0;

        // The rented buffer is kept across rekeying and only given back in Dispose.
        if (_buffer is null)
            _buffer = ArrayPool<byte>.Shared.Rent(InputBlockSize);

        ClearBuffer(_buffer);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void ProcessBlocks(Span<byte> blocks, bool highBit)
    {
        if (BitConverter.IsLittleEndian)
        {
            Span<ulong> span = MemoryMarshal.Cast<byte, ulong>(blocks);
            int idx = 0;

            // Each pass consumes two words, one 16-byte block, so the span length is expected to
            // be a multiple of 16.
            while (idx < span.Length)
            {
                ulong value = span[idx++];
                ulong value2 = span[idx++];
                ProcessBlock(value, value2, highBit);
            }
        }
        else
        {
            // Decodes each 8-byte group as little-endian through WordReader, which gives the same
            // words the cast yields on little-endian hosts.
            Span<ulong> span2 = new WordReader(blocks.ToArray()).ToArray().AsSpan();
            int idx = 0;

            while (idx < span2.Length)
            {
                ulong value = span2[idx++];
                ulong value2 = span2[idx++];
                ProcessBlock(value, value2, highBit);
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void ProcessBlock(ulong low, ulong high, bool highBit)
    {
        // h += block. The 2^128 bit comes from the carry of the high word, plus 1 when highBit
        // marks a full block.
        AddWithCarry(_h0, low, 0, out SumCarry sum0);
        ulong h0 = sum0.Sum;

        AddWithCarry(_h1, high, sum0.Carry, out SumCarry sum1);
        ulong h1 = sum1.Sum;

        ulong h2 = _h2;
        if (highBit)
            h2 += sum1.Carry + 1u;
        else
            h2 += sum1.Carry;

        // h2 is small after reduction, so products with h2 stay well within 128 bits.
        Multiply(h0, _r0, out WideValue h0r0);
        Multiply(h1, _r0, out WideValue h1r0);
        Multiply(h2, _r0, out WideValue h2r0);
        Multiply(h0, _r1, out WideValue h0r1);
        Multiply(h1, _r1, out WideValue h1r1);
        Multiply(h2, _r1, out WideValue h2r1);

        // Columns of the product: t1 is weight 2^64 and t2 is weight 2^128. h2r1 lands at 2^192,
        // and d0..d3 collect the 256-bit result with carries.
        WideValue t1 = h1r0 + h0r1;
        WideValue t2 = h2r0 + h1r1;

        ulong d0 = h0r0.Low;
        AddWithCarry(t1.Low, h0r0.High, 0, out SumCarry d1);
        AddWithCarry(t2.Low, t1.High, d1.Carry, out SumCarry d2);
        AddWithCarry(h2r1.Low, t2.High, d2.Carry, out SumCarry d3);

        // Bits 128 and 129 stay in place. Everything from bit 130 up is folded back using 2^130 ≡
        // 5 mod 2^130-5.
        ulong top = d2.Sum & 3;

        // excess is the overflow c times 4, since its low 2 bits are cleared. Adding it, then
        // adding it shifted right by 2 (c), adds 5c in total.
        WideValue excess = default;
        excess.Low = d2.Sum & ~3ul;
        excess.High = d3.Sum;

        AddWithCarry(d0, excess.Low, 0, out SumCarry r0);
        AddWithCarry(d1.Sum, excess.High, r0.Carry, out SumCarry r1);
        top += r1.Carry;

        ShiftRight2(ref excess);

        AddWithCarry(r0.Sum, excess.Low, 0, out r0);
        AddWithCarry(r1.Sum, excess.High, r0.Carry, out r1);
        top += r1.Carry;

        _h0 = r0.Sum;
        _h1 = r1.Sum;
        _h2 = top;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static void AddWithCarry(ulong left, ulong right, ulong carry, out SumCarry result)
    {
        result.Sum = left + right + carry;
        // Carry out of bit 63, taken from the top bits of the operands and the sum. Example: max
        // plus 1 gives sum 0 and carry 1.
        result.Carry = ((left & right) | ((left | right) & ~result.Sum)) >> 63;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private static DiffBorrow SubtractWithBorrow(ulong left, ulong right, ulong borrow)
    {
        DiffBorrow result = default;
        ulong difference = left - right - borrow;

        result.Difference = difference;

        // Borrow out of bit 63. It is 1 exactly when left is less than right plus the incoming
        // borrow.
        result.Borrow = ((~left & right) | (~(left ^ right) & result.Difference)) >> 63;

        return result;
    }

    private static void Multiply(ulong left, ulong right, out WideValue result)
    {
        ulong
            cumul,
            result_lower,
            result_upper;

        // Splits each operand into 32-bit halves so that each of the four partial products fits in
        // 64 bits.
        ulong
            first = left & uint.MaxValue,
            second = left >> 32,
            third = right & uint.MaxValue,
            fourth = right >> 32;

        ulong
            firstly = first * third,
            secondly = first * fourth,
            thirdly = second * third,
            fourthly = second * fourth;

        // Cross Split Mul
        cumul = (firstly >> 32) + (secondly & uint.MaxValue) + (thirdly & uint.MaxValue) >> 32 & uint.MaxValue;
        // Sums the middle terms' carries into bit 64 (held in cumul) so that the high word
        // receives them. The low word simply wraps.
        result_lower = firstly + (secondly << 32) + (thirdly << 32);
        result_upper = fourthly + (secondly >> 32) + (thirdly >> 32) + cumul;

        result.Low = result_lower;
        result.High = result_upper;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void ShiftRight2(ref WideValue value)
    {
        const int n_shift = 2;

        ulong
            shifted1 = value.Low >> n_shift | (value.High & 3) << 62,
            shifted2 = value.High >> n_shift;

        value.Low = shifted1;
        value.High = shifted2;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
    private void Finish(Span<byte> destination)
    {
        if (_finalized)
        {
            _tag.WriteTo(destination);
            return;
        }

        if (_bufferSize > 0)
        {
            byte[] cache = _buffer!;
            int stepCache = _bufferSize;

            // Marks the end of a short final block with a 1 byte. The bytes after it are zero
            // because the buffer is cleared after each use, so the block is processed with highBit
            // false.
            cache[stepCache] = 1;

            ProcessBlocks(_buffer.AsSpan(0, 16), false);
        }

        // Computes h - (2^130-5) across the three limbs: 2^130-5 is FFFF...FB, max and 3 in its
        // low, middle and top limbs.
        DiffBorrow diff0 = SubtractWithBorrow(_h0, 0xFFFFFFFF_FFFFFFFBul, 0);
        DiffBorrow diff1 = SubtractWithBorrow(_h1, ulong.MaxValue, diff0.Borrow);
        DiffBorrow diff2 = SubtractWithBorrow(_h2, 3, diff1.Borrow);

        // No borrow means h ≥ p, so mask becomes all ones and the reduced difference is selected.
        // A borrow makes mask zero and keeps h. Both are picked without a branch.
        ulong mask = diff2.Borrow - 1;

        _h0 = ~mask & _h0 | mask & diff0.Difference;
        _h1 = ~mask & _h1 | mask & diff1.Difference;

        // The tag is (h + s) mod 2^128. The carry out of the high word is dropped, which is why
        // _h2 is never updated here.
        AddWithCarry(_h0, _s0, 0, out SumCarry low);
        AddWithCarry(_h1, _s1, low.Carry, out SumCarry high);

        _tag = new Tag128(low.Sum, high.Sum);
        _finalized = true;

        _tag.WriteTo(destination);
    }

    /// <summary>
    /// 128-bit value as two 64-bit halves. The + operator wraps mod 2^128.
    /// </summary>
    private struct WideValue
    {
        public ulong Low;
        public ulong High;

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        public static WideValue operator +(WideValue number1, WideValue number2)
        {
            WideValue result = default;

            AddWithCarry(number1.Low, number2.Low, 0, out SumCarry low);
            AddWithCarry(number1.High, number2.High, low.Carry, out SumCarry high);

            result.Low = low.Sum;
            result.High = high.Sum;

            return result;
        }
    }

    /// <summary>
    /// Overlays the two words with single bytes so the tag can be emitted byte by byte.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 16)]
    private struct Tag128
    {
        [FieldOffset(0)]
        public ulong Low;
        [FieldOffset(8)]
        public ulong High;
        [FieldOffset(0)]
        public byte Byte0;
        [FieldOffset(1)]
        public byte Byte1;
        [FieldOffset(2)]
        public byte Byte2;
        [FieldOffset(3)]
        public byte Byte3;
        [FieldOffset(4)]
        public byte Byte4;
        [FieldOffset(5)]
        public byte Byte5;
        [FieldOffset(6)]
        public byte Byte6;
        [FieldOffset(7)]
        public byte Byte7;
        [FieldOffset(8)]
        public byte Byte8;
        [FieldOffset(9)]
        public byte Byte9;
        [FieldOffset(10)]
        public byte Byte10;
        [FieldOffset(11)]
        public byte Byte11;
        [FieldOffset(12)]
        public byte Byte12;
        [FieldOffset(13)]
        public byte Byte13;
        [FieldOffset(14)]
        public byte Byte14;
        [FieldOffset(15)]
        public byte Byte15;

        public Tag128(ulong low, ulong high)
        {
            this = default;
            Low = low;
            High = high;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        public void WriteTo(Span<byte> destination)
        {
            // On little-endian hosts the in-memory layout is already the output order. Otherwise
            // each word's bytes are reversed so the output is little-endian either way.
            if (BitConverter.IsLittleEndian)
            {
                Unsafe.CopyBlockUnaligned(ref destination[0], ref Byte0, 16u);
                return;
            }

            destination[0] = Byte7;
            destination[1] = Byte6;
            destination[2] = Byte5;
            destination[3] = Byte4;
            destination[4] = Byte3;
            destination[5] = Byte2;
            destination[6] = Byte1;
            destination[7] = Byte0;
            destination[8] = Byte15;
            destination[9] = Byte14;
            destination[10] = Byte13;
            destination[11] = Byte12;
            destination[12] = Byte11;
            destination[13] = Byte10;
            destination[14] = Byte9;
            destination[15] = Byte8;
        }
    }

    /// <summary>
    /// Reads a byte buffer as little-endian 64-bit words independent of host byte order. Count
    /// ignores any trailing bytes that do not fill a word.
    /// </summary>
    private struct WordReader
    {
        private Memory<byte> _data;
        private int _count;

        public WordReader(Memory<byte> data)
        {
            this = default;
            _data = data;
            _count = data.Length >> 3;
        }

        public ulong this[int index]
        {
            get
            {
                Span<byte> span = _data.Span;
                int position = index * 8;
                uint low = (uint)(span[position++] | span[position++] << 8 | span[position++] << 16) | (uint)span[position++] << 24;

                return (ulong)(uint)(span[position++] | span[position++] << 8 | span[position++] << 16 | span[position] << 24) << 32 | low;
            }
        }

        public int Count => _count;

        [MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
        public ulong[] ToArray()
        {
            int count = Count;
            ulong[] result = new ulong[count];

            for (int i = 0; i < count; i++)
                result[i] = this[i];

            return result;
        }
    }

    private struct SumCarry
    {
        public ulong Sum;
        public ulong Carry;
    }

    private struct DiffBorrow
    {
        public ulong Difference;
        public ulong Borrow;
    }
}
