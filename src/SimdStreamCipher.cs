/*
 * Produces 64-byte keystream blocks from a 32-byte key, a nonce and a 32-bit block counter, and
 * XORs them into data blocks. The 4x4 word state is held as four 128-bit rows and mixed with ARM
 * AdvSimd instructions. The constructor rents a 16-byte scratch buffer before Initialize fills the
 * rows. SetNonceAndCounter refills the nonce and counter later, and Dispose wipes and returns the
 * buffer.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.Arm;

internal class SimdStreamCipher : CipherBase
{

	private Vector128<uint> stateConstants;

	private Vector128<uint> keyLow;

	private Vector128<uint> keyHigh;

	private Vector128<uint> nonceBlock;

	private uint blockCounter;

	private Vector128<uint> keystream0;

	private Vector128<uint> keystream1;

	private Vector128<uint> keystream2;

	private Vector128<uint> keystream3;

	private Memory<byte> nonceBuffer;

	private readonly byte[] rentedBuffer;

	public SimdStreamCipher(byte[] key, byte[] nonce, int counter)
	{
		hpk(key, nonce);
		rentedBuffer = ArrayPool<byte>.Shared.Rent(16);
		Array.Clear(rentedBuffer, 0, rentedBuffer.Length);
		// Rent may return a larger array, so only its first 16 bytes form the nonce row. The clear
		// leaves bytes 0–3 zero, and that is the lane the counter is later added into.
		nonceBuffer = rentedBuffer.AsMemory(0, 16);
		// This must run after nonceBuffer exists, because Initialize copies the nonce into bytes
		// 4–15 of it.
		Initialize(key, nonce, counter);
	}

	///<inheritdoc />
	protected override void SetNonceAndCounter(byte[] nonce, int counter)
	{
		Span<byte> span = nonceBuffer.Span;
		// Clearing keeps lane 0 zero and drops leftover bytes from a longer previous nonce.
		span.Clear();
		blockCounter = (uint)counter;
		nonce.CopyTo(nonceBuffer.Slice(4, nonceBuffer.Length - 4));
		nonceBlock = MemoryMarshal.Cast<byte, Vector128<uint>>(nonceBuffer.Span)[0];
	}

	///<inheritdoc />
	protected override void Dispose(bool disposing)
	{
		if (disposing && rentedBuffer != null)
		{
			Array.Clear(rentedBuffer, 0, rentedBuffer.Length);
			// Zeroing before returning keeps nonce bytes from reaching the next renter of the
			// shared pool.
			ArrayPool<byte>.Shared.Return(rentedBuffer);
		}

		base.Dispose(disposing);
	}

	///<summary>Compute one keystream block (20 rounds) and, unless `keystreamOnly` is set, XOR it with `source` into `destination`</summary>
	[MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
	private void ProcessBlock(ReadOnlySpan<Vector128<uint>> source, Span<Vector128<uint>> destination, bool keystreamOnly = false)
	{
		Vector128<uint> a = stateConstants;
		Vector128<uint> b = keyLow;
		Vector128<uint> c = keyHigh;
		// The counter goes into lane 0 only. blockCounter is read here but not advanced, and d
		// stays unchanged for the final addition.
		Vector128<uint> d = AdvSimd.Add(nonceBlock, Vector128.Create(blockCounter, 0U, 0U, 0U));
		Vector128<uint> e = d;
		// Ten double rounds make the 20 rounds.
		for (int round = 0; round < 10; round++)
		{
			DoubleRound(ref a, ref b, ref c, ref e);
		}
		// Adding each input row back to its mixed row makes the output depend on the starting
		// state.
		keystream0 = AdvSimd.Add(stateConstants, a);
		keystream1 = AdvSimd.Add(keyLow, b);
		keystream2 = AdvSimd.Add(keyHigh, c);
		keystream3 = AdvSimd.Add(d, e);
		if (!keystreamOnly)
			XorKeystream(source, destination);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
	private void XorKeystream(ReadOnlySpan<Vector128<uint>> source, Span<Vector128<uint>> destination)
	{
		// source and destination must each hold at least four vectors, that is 64 bytes.
		destination[0] = AdvSimd.Xor(source[0], keystream0);
		destination[1] = AdvSimd.Xor(source[1], keystream1);
		destination[2] = AdvSimd.Xor(source[2], keystream2);
		destination[3] = AdvSimd.Xor(source[3], keystream3);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
	private void DoubleRound(ref Vector128<uint> rowA, ref Vector128<uint> rowB, ref Vector128<uint> rowC, ref Vector128<uint> rowD)
	{
		QuarterRound(ref rowA, ref rowB, ref rowC, ref rowD);
		// Lane rotation moves diagonals into columns: rowB [b0,b1,b2,b3] becomes [b1,b2,b3,b0].
		// rowC is shifted two lanes and rowD three lanes.
		rowB = AdvSimd.ExtractVector128(rowB, rowB, 1);
		rowC = AdvSimd.ExtractVector128(rowC, rowC, 2);
		rowD = AdvSimd.ExtractVector128(rowD, rowD, 3);
		QuarterRound(ref rowA, ref rowB, ref rowC, ref rowD);
		// Shifting by the complementary counts (1+3, 2+2, 3+1 lanes) restores column order for the
		// next double round.
		rowB = AdvSimd.ExtractVector128(rowB, rowB, 3);
		rowC = AdvSimd.ExtractVector128(rowC, rowC, 2);
		rowD = AdvSimd.ExtractVector128(rowD, rowD, 1);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
	private void QuarterRound(ref Vector128<uint> rowA, ref Vector128<uint> rowB, ref Vector128<uint> rowC, ref Vector128<uint> rowD)
	{
		// Each lane holds one column, so one call mixes all four columns at once.
		rowA = AdvSimd.Add(rowA, rowB);
		rowD = SimdHelpers.chr(AdvSimd.Xor(rowD, rowA));
		rowC = AdvSimd.Add(rowC, rowD);
		rowB = SimdHelpers.cho(AdvSimd.Xor(rowB, rowC));
		rowA = AdvSimd.Add(rowA, rowB);
		rowD = SimdHelpers.chq(AdvSimd.Xor(rowD, rowA));
		rowC = AdvSimd.Add(rowC, rowD);
		rowB = SimdHelpers.chp(AdvSimd.Xor(rowB, rowC));
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining | MethodImplOptions.AggressiveOptimization)]
	private void Initialize(byte[] key, byte[] nonce, int counter)
	{
		stateConstants = Vector128.Create(1634760805u, 857760878u, 2036477234u, 1797285236u);
		// The key must have at least 32 bytes, or AsSpan throws.
		keyLow = MemoryMarshal.Cast<byte, Vector128<uint>>(key.AsSpan(0, 16))[0];
		keyHigh = MemoryMarshal.Cast<byte, Vector128<uint>>(key.AsSpan(16, 16))[0];
		blockCounter = (uint)counter;
		// A nonce longer than 12 bytes makes CopyTo throw.
		nonce.CopyTo(nonceBuffer.Slice(4, nonceBuffer.Length - 4));
		nonceBlock = MemoryMarshal.Cast<byte, Vector128<uint>>(nonceBuffer.Span)[0];
	}
}
