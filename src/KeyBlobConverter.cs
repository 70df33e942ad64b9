using System;
using System.Security.Cryptography;

/// <summary>
/// Converts Diffie-Hellman keys to and from CNG key blobs (BCRYPT_DH_KEY_BLOB): a header of magic
/// and key length in bytes, then prime, generator, public value and, in a private blob, the private
/// value, each big-endian and as long as the key.
/// </summary>
internal class KeyBlobConverter : CngKeyConverter
{
	private const uint PublicMagic = 0x42504844; // "DHPB"
	private const uint PrivateMagic = 0x56504844; // "DHPV"
	private const int HeaderSize = 8;

	/// <summary>
	/// Returns the public value held in a public or private blob.
	/// </summary>
	public static byte[] tnh(byte[] blob)
	{
		return tnf(blob).blw;
	}

	/// <summary>
	/// Reads prime, generator and public value from a public or private blob.
	/// </summary>
	public static KeyMaterial tnf(byte[] blob)
	{
		int keyLength = ReadHeader(blob, false);
		KeyMaterial parameters = new KeyMaterial();
		parameters.blt = ByteArrayHelper.CopyRange(blob, HeaderSize, keyLength);
		parameters.blu = ByteArrayHelper.CopyRange(blob, HeaderSize + keyLength, keyLength);
		parameters.blw = ByteArrayHelper.CopyRange(blob, HeaderSize + 2 * keyLength, keyLength);
		return parameters;
	}

	/// <summary>
	/// Reads prime, generator, public value and private value from a private blob.
	/// </summary>
	public static KeyMaterial tng(byte[] blob)
	{
		int keyLength = ReadHeader(blob, true);
		KeyMaterial parameters = tnf(blob);
		parameters.blv = ByteArrayHelper.CopyRange(blob, HeaderSize + 3 * keyLength, keyLength);
		return parameters;
	}

	/// <summary>
	/// Builds a public blob, or a private one when includePrivate is set. With padValues the values
	/// are left-padded with zeros to the prime length; otherwise they must already be that long.
	/// </summary>
	public static byte[] tnj(KeyMaterial parameters, bool includePrivate, bool padValues)
	{
		if (parameters.blt == null || parameters.blu == null || parameters.blw == null)
			throw new CryptographicException("Diffie-Hellman parameters are incomplete.");
		if (includePrivate && parameters.blv == null)
			throw new CryptographicException("Diffie-Hellman private value is missing.");

		int keyLength = parameters.blt.Length;
		byte[] blob = new byte[HeaderSize + (includePrivate ? 4 : 3) * keyLength];
		WriteUInt32LittleEndian(blob, 0, includePrivate ? PrivateMagic : PublicMagic);
		WriteUInt32LittleEndian(blob, 4, (uint)keyLength);
		WriteValue(blob, HeaderSize, parameters.blt, keyLength, padValues);
		WriteValue(blob, HeaderSize + keyLength, parameters.blu, keyLength, padValues);
		WriteValue(blob, HeaderSize + 2 * keyLength, parameters.blw, keyLength, padValues);
		if (includePrivate)
			WriteValue(blob, HeaderSize + 3 * keyLength, parameters.blv, keyLength, padValues);
		return blob;
	}

	private static int ReadHeader(byte[] blob, bool requirePrivate)
	{
		if (blob == null)
			throw new ArgumentNullException("blob");
		if (blob.Length < HeaderSize)
			throw new CryptographicException("Invalid Diffie-Hellman key blob.");
		uint magic = (uint)(blob[0] | blob[1] << 8 | blob[2] << 16 | blob[3] << 24);
		int keyLength = blob[4] | blob[5] << 8 | blob[6] << 16 | blob[7] << 24;
		bool isPrivate = magic == PrivateMagic;
		if ((magic != PublicMagic && !isPrivate) || (requirePrivate && !isPrivate) || keyLength <= 0
			|| blob.Length < HeaderSize + (isPrivate ? 4 : 3) * (long)keyLength)
			throw new CryptographicException("Invalid Diffie-Hellman key blob.");
		return keyLength;
	}

	private static void WriteValue(byte[] blob, int offset, byte[] value, int keyLength, bool padValues)
	{
		if (value.Length > keyLength || (!padValues && value.Length != keyLength))
			throw new CryptographicException("Diffie-Hellman value does not match the key length.");
		Array.Copy(value, 0, blob, offset + keyLength - value.Length, value.Length);
	}

	private static void WriteUInt32LittleEndian(byte[] buffer, int offset, uint value)
	{
		buffer[offset] = (byte)value;
		buffer[offset + 1] = (byte)(value >> 8);
		buffer[offset + 2] = (byte)(value >> 16);
		buffer[offset + 3] = (byte)(value >> 24);
	}
}
