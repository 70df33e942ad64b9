using System.Security.Cryptography;

/// <summary>
/// Brings RSA public parameters to their minimal big-endian form by dropping leading zero bytes,
/// so lengths taken from them match the key size.
/// </summary>
internal static class RsaParametersNormalizer
{
	public static void Normalize(ref RSAParameters parameters)
	{
		parameters.Modulus = TrimLeadingZeros(parameters.Modulus);
		parameters.Exponent = TrimLeadingZeros(parameters.Exponent);
	}

	private static byte[] TrimLeadingZeros(byte[] value)
	{
		if (value == null)
			return null;
		int start = 0;
		while (start < value.Length - 1 && value[start] == 0)
			start++;
		return start == 0 ? value : ByteArrayHelper.CopyRange(value, start, value.Length - start);
	}
}
