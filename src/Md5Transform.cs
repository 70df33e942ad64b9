using System.Security.Cryptography;
using Rebex;
using Rebex.Security.Cryptography;

internal class Md5Transform : MessageDigestAlgorithm
{
	/// <summary>
	/// Expects buffer to hold a whole block starting at offset, since offset advances by 4 for each
	/// entry of _blockWords. The work is done on locals, so the stored state is untouched until the
	/// final additions.
	/// </summary>
	protected override void Update(byte[] buffer, int offset)
	{
		uint a = this._stateA;
		uint b = this._stateB;
		uint c = this._stateC;
		uint d = this._stateD;
		for (int i = 0; i < this._blockWords.Length; i++)
		{
			this._blockWords[i] = MessageDigestAlgorithm.ConvertToUInt32(buffer, offset);
			offset += 4;
		}
		// x is the same array as _blockWords, not a copy. The rounds index it up to 15, so
		// _blockWords needs at least 16 entries.
		uint[] x = this._blockWords;

		// Round one uses F and reads the words in order 0 to 15. The target register cycles a, d,
		// c, b, and the other three are passed in rotated order, so each step sees the values the
		// previous steps produced.
		a = Md5Transform.F(a, b, c, d, x[0], 7, 3614090360U);
		d = Md5Transform.F(d, a, b, c, x[1], 12, 3905402710U);
		c = Md5Transform.F(c, d, a, b, x[2], 17, 606105819U);
		b = Md5Transform.F(b, c, d, a, x[3], 22, 3250441966U);
		a = Md5Transform.F(a, b, c, d, x[4], 7, 4118548399U);
		d = Md5Transform.F(d, a, b, c, x[5], 12, 1200080426U);
		c = Md5Transform.F(c, d, a, b, x[6], 17, 2821735955U);
		b = Md5Transform.F(b, c, d, a, x[7], 22, 4249261313U);
		a = Md5Transform.F(a, b, c, d, x[8], 7, 1770035416U);
		d = Md5Transform.F(d, a, b, c, x[9], 12, 2336552879U);
		c = Md5Transform.F(c, d, a, b, x[10], 17, 4294925233U);
		b = Md5Transform.F(b, c, d, a, x[11], 22, 2304563134U);
		a = Md5Transform.F(a, b, c, d, x[12], 7, 1804603682U);
		d = Md5Transform.F(d, a, b, c, x[13], 12, 4254626195U);
		c = Md5Transform.F(c, d, a, b, x[14], 17, 2792965006U);
		b = Md5Transform.F(b, c, d, a, x[15], 22, 1236535329U);

		// Round two uses G and reads the words in a stepped order starting at 1. Each word is
		// still used exactly once in the round, but in a different sequence from round one.
		a = Md5Transform.G(a, b, c, d, x[1], 5, 4129170786U);
		d = Md5Transform.G(d, a, b, c, x[6], 9, 3225465664U);
		c = Md5Transform.G(c, d, a, b, x[11], 14, 643717713U);
		b = Md5Transform.G(b, c, d, a, x[0], 20, 3921069994U);
		a = Md5Transform.G(a, b, c, d, x[5], 5, 3593408605U);
		d = Md5Transform.G(d, a, b, c, x[10], 9, 38016083U);
		c = Md5Transform.G(c, d, a, b, x[15], 14, 3634488961U);
		b = Md5Transform.G(b, c, d, a, x[4], 20, 3889429448U);
		a = Md5Transform.G(a, b, c, d, x[9], 5, 568446438U);
		d = Md5Transform.G(d, a, b, c, x[14], 9, 3275163606U);
		c = Md5Transform.G(c, d, a, b, x[3], 14, 4107603335U);
		b = Md5Transform.G(b, c, d, a, x[8], 20, 1163531501U);
		a = Md5Transform.G(a, b, c, d, x[13], 5, 2850285829U);
		d = Md5Transform.G(d, a, b, c, x[2], 9, 4243563512U);
		c = Md5Transform.G(c, d, a, b, x[7], 14, 1735328473U);
		b = Md5Transform.G(b, c, d, a, x[12], 20, 2368359562U);

		// Round three uses H, which mixes the other three registers with a plain XOR.
		a = Md5Transform.H(a, b, c, d, x[5], 4, 4294588738U);
		d = Md5Transform.H(d, a, b, c, x[8], 11, 2272392833U);
		c = Md5Transform.H(c, d, a, b, x[11], 16, 1839030562U);
		b = Md5Transform.H(b, c, d, a, x[14], 23, 4259657740U);
		a = Md5Transform.H(a, b, c, d, x[1], 4, 2763975236U);
		d = Md5Transform.H(d, a, b, c, x[4], 11, 1272893353U);
		c = Md5Transform.H(c, d, a, b, x[7], 16, 4139469664U);
		b = Md5Transform.H(b, c, d, a, x[10], 23, 3200236656U);
		a = Md5Transform.H(a, b, c, d, x[13], 4, 681279174U);
		d = Md5Transform.H(d, a, b, c, x[0], 11, 3936430074U);
		c = Md5Transform.H(c, d, a, b, x[3], 16, 3572445317U);
		b = Md5Transform.H(b, c, d, a, x[6], 23, 76029189U);
		a = Md5Transform.H(a, b, c, d, x[9], 4, 3654602809U);
		d = Md5Transform.H(d, a, b, c, x[12], 11, 3873151461U);
		c = Md5Transform.H(c, d, a, b, x[15], 16, 530742520U);
		b = Md5Transform.H(b, c, d, a, x[2], 23, 3299628645U);

		// Round four uses I. After it, every block word has been consumed four times, once per
		// round.
		a = Md5Transform.I(a, b, c, d, x[0], 6, 4096336452U);
		d = Md5Transform.I(d, a, b, c, x[7], 10, 1126891415U);
		c = Md5Transform.I(c, d, a, b, x[14], 15, 2878612391U);
		b = Md5Transform.I(b, c, d, a, x[5], 21, 4237533241U);
		a = Md5Transform.I(a, b, c, d, x[12], 6, 1700485571U);
		d = Md5Transform.I(d, a, b, c, x[3], 10, 2399980690U);
		c = Md5Transform.I(c, d, a, b, x[10], 15, 4293915773U);
		b = Md5Transform.I(b, c, d, a, x[1], 21, 2240044497U);
		a = Md5Transform.I(a, b, c, d, x[8], 6, 1873313359U);
		d = Md5Transform.I(d, a, b, c, x[15], 10, 4264355552U);
		c = Md5Transform.I(c, d, a, b, x[6], 15, 2734768916U);
		b = Md5Transform.I(b, c, d, a, x[13], 21, 1309151649U);
		a = Md5Transform.I(a, b, c, d, x[4], 6, 4149444226U);
		d = Md5Transform.I(d, a, b, c, x[11], 10, 3174756917U);
		c = Md5Transform.I(c, d, a, b, x[2], 15, 718787259U);
		b = Md5Transform.I(b, c, d, a, x[9], 21, 3951481745U);

		// Adding the mixed values to the saved state, rather than replacing it, chains this block
		// onto all earlier ones. uint addition wraps modulo 2^32 in the default unchecked context.
		this._stateA += a;
		this._stateB += b;
		this._stateC += c;
		this._stateD += d;
	}

	/// <summary>
	/// Each step sums the old register, the mixing function, the block word and the step constant,
	/// rotates that sum left by shift bits, and adds b. F takes c wherever a bit of b is set and d
	/// wherever it is clear.
	/// </summary>
	private static uint F(uint a, uint b, uint c, uint d, uint x, int shift, uint constant)
	{
		return b + MessageDigestAlgorithm.CyclicLeftShift(a + (((b & c) | (~b & d)) + x) + constant, shift);
	}

	private static uint G(uint a, uint b, uint c, uint d, uint x, int shift, uint constant)
	{
		// G takes b wherever a bit of d is set and c wherever it is clear.
		return b + MessageDigestAlgorithm.CyclicLeftShift(a + (((b & d) | (c & ~d)) + x) + constant, shift);
	}

	private static uint H(uint a, uint b, uint c, uint d, uint x, int shift, uint constant)
	{
		// H is the XOR of b, c and d, so flipping a bit in any one of them flips that bit of the
		// result.
		return b + MessageDigestAlgorithm.CyclicLeftShift(a + (b ^ c ^ d) + x + constant, shift);
	}

	private static uint I(uint a, uint b, uint c, uint d, uint x, int shift, uint constant)
	{
		return b + MessageDigestAlgorithm.CyclicLeftShift(a + (c ^ (b | ~d)) + x + constant, shift);
	}
}
