/*
 * Performs the MD4 (RFC 1320) compression step for one block. Update loads the block into
 * _blockWords and runs three rounds of sixteen steps over local copies of the four state words. It
 * then adds the results back into the state fields inherited from the base class. The rounds use
 * F, G and H in turn; each step mixes one message word into one state word and rotates it left
 * using the base class helpers.
 */
using System.Security.Cryptography;
using Rebex;
using Rebex.Security.Cryptography;

internal class Md4Transform : MessageDigestAlgorithm
{
	protected override void Update(byte[] buffer, int offset)
	{
		uint a = this._stateA;
		uint b = this._stateB;
		uint c = this._stateC;
		uint d = this._stateD;
		// Each entry of _blockWords consumes four bytes starting at offset. The caller must
		// therefore provide 4 × _blockWords.Length bytes, and the rounds index up to x[15].
		for (int i = 0; i < this._blockWords.Length; i++)
		{
			this._blockWords[i] = MessageDigestAlgorithm.ConvertToUInt32(buffer, offset);
			offset += 4;
		}
		uint[] x = this._blockWords;

		// Round 1 takes the words in order with shifts 3, 7, 11 and 19. The four variables swap
		// roles each step, so each of a, b, c and d is updated four times per round.
		a = Md4Transform.F(a, b, c, d, x[0], 3);
		d = Md4Transform.F(d, a, b, c, x[1], 7);
		c = Md4Transform.F(c, d, a, b, x[2], 11);
		b = Md4Transform.F(b, c, d, a, x[3], 19);
		a = Md4Transform.F(a, b, c, d, x[4], 3);
		d = Md4Transform.F(d, a, b, c, x[5], 7);
		c = Md4Transform.F(c, d, a, b, x[6], 11);
		b = Md4Transform.F(b, c, d, a, x[7], 19);
		a = Md4Transform.F(a, b, c, d, x[8], 3);
		d = Md4Transform.F(d, a, b, c, x[9], 7);
		c = Md4Transform.F(c, d, a, b, x[10], 11);
		b = Md4Transform.F(b, c, d, a, x[11], 19);
		a = Md4Transform.F(a, b, c, d, x[12], 3);
		d = Md4Transform.F(d, a, b, c, x[13], 7);
		c = Md4Transform.F(c, d, a, b, x[14], 11);
		b = Md4Transform.F(b, c, d, a, x[15], 19);

		// Round 2 reads the words column-wise (0, 4, 8, 12, then 1, 5, 9, 13, and so on) with
		// shifts 3, 5, 9 and 13.
		a = Md4Transform.G(a, b, c, d, x[0], 3);
		d = Md4Transform.G(d, a, b, c, x[4], 5);
		c = Md4Transform.G(c, d, a, b, x[8], 9);
		b = Md4Transform.G(b, c, d, a, x[12], 13);
		a = Md4Transform.G(a, b, c, d, x[1], 3);
		d = Md4Transform.G(d, a, b, c, x[5], 5);
		c = Md4Transform.G(c, d, a, b, x[9], 9);
		b = Md4Transform.G(b, c, d, a, x[13], 13);
		a = Md4Transform.G(a, b, c, d, x[2], 3);
		d = Md4Transform.G(d, a, b, c, x[6], 5);
		c = Md4Transform.G(c, d, a, b, x[10], 9);
		b = Md4Transform.G(b, c, d, a, x[14], 13);
		a = Md4Transform.G(a, b, c, d, x[3], 3);
		d = Md4Transform.G(d, a, b, c, x[7], 5);
		c = Md4Transform.G(c, d, a, b, x[11], 9);
		b = Md4Transform.G(b, c, d, a, x[15], 13);

		// Round 3 uses the order 0, 8, 4, 12, 2, 10, 6, 14, 1, 9, 5, 13, 3, 11, 7, 15 with shifts
		// 3, 9, 11 and 15.
		a = Md4Transform.H(a, b, c, d, x[0], 3);
		d = Md4Transform.H(d, a, b, c, x[8], 9);
		c = Md4Transform.H(c, d, a, b, x[4], 11);
		b = Md4Transform.H(b, c, d, a, x[12], 15);
		a = Md4Transform.H(a, b, c, d, x[2], 3);
		d = Md4Transform.H(d, a, b, c, x[10], 9);
		c = Md4Transform.H(c, d, a, b, x[6], 11);
		b = Md4Transform.H(b, c, d, a, x[14], 15);
		a = Md4Transform.H(a, b, c, d, x[1], 3);
		d = Md4Transform.H(d, a, b, c, x[9], 9);
		c = Md4Transform.H(c, d, a, b, x[5], 11);
		b = Md4Transform.H(b, c, d, a, x[13], 15);
		a = Md4Transform.H(a, b, c, d, x[3], 3);
		d = Md4Transform.H(d, a, b, c, x[11], 9);
		c = Md4Transform.H(c, d, a, b, x[7], 11);
		b = Md4Transform.H(b, c, d, a, x[15], 15);

		// Feed-forward: the round output is added to the state from before this block. The uint
		// arithmetic wraps modulo 2^32.
		this._stateA += a;
		this._stateB += b;
		this._stateC += c;
		this._stateD += d;
	}

	private static uint F(uint a, uint b, uint c, uint d, uint x, int shift)
	{
		// Takes each bit from c where b has it set and from d where it does not, then adds a and
		// the word and rotates.
		return MessageDigestAlgorithm.CyclicLeftShift(a + (((b & c) | (~b & d)) + x), shift);
	}

	private static uint G(uint a, uint b, uint c, uint d, uint x, int shift)
	{
		// Majority function: a bit is set when at least two of b, c and d have it set. A fixed
		// round constant is added as well.
		return MessageDigestAlgorithm.CyclicLeftShift(a + (((b & c) | (b & d)) | (c & d)) + x + 1518500249U, shift);
	}

	private static uint H(uint a, uint b, uint c, uint d, uint x, int shift)
	{
		// Bitwise parity of b, c and d, plus the word and a different round constant.
		return MessageDigestAlgorithm.CyclicLeftShift(a + (b ^ c ^ d) + x + 1859775393U, shift);
	}
}
