/*
 * Converts DSA keys between CNG key blobs and the library's key objects by way of the framework's
 * DSA class. A blob is read into DSAParameters, imported into a DSA instance, and re-exported as
 * PKCS#8 or SubjectPublicKeyInfo; exports run the same path in reverse. The _version2 flag, fixed
 * at construction, picks the magic values and the header layout. ReadBlob and WriteBlob walk the
 * fields in the same order, advancing a shared offset through Take and Put.
 */
using System;
using System.Security.Cryptography;

/// <summary>
/// Converts DSA keys of up to 1024 bits to and from CNG key blobs (BCRYPT_DSA_KEY_BLOB): magic,
/// key length, counter, 20-byte seed and q, then p, g and y as long as the key and, in a private
/// blob, the 20-byte x. The version 2 layout for larger keys is in <see cref="ServiceRegistry"/>.
/// All values are big-endian.
/// </summary>
internal class ServiceContainer : CngKeyConverter, ICertificateCodec, IPublicKeyCodec
{
	private const uint PublicMagic = 0x42505344; // "DSPB"
	private const uint PrivateMagic = 0x56505344; // "DSPV"
	private const uint PublicMagicV2 = 0x32425044; // "DPB2"
	private const uint PrivateMagicV2 = 0x32565044; // "DPV2"
	private const int V1GroupSize = 20;

	/// <summary>
	/// Picks the magic pair and the header size, and decides whether the seed and group lengths are
	/// read from the header or fixed at 20 bytes.
	/// </summary>
	private readonly bool _version2;

	public ServiceContainer()
		: this(false)
	{
	}

	protected ServiceContainer(bool version2)
	{
		_version2 = version2;
	}

	public AsymmetricPrivateKey ParseKeyBlob(byte[] data)
	{
		// Passing requirePrivate as true rejects a public blob before anything is imported.
		DSAParameters parameters = ReadBlob(data, true);
		using (DSA dsa = DSA.Create())
		{
			dsa.ImportParameters(parameters);
			AsymmetricPrivateKey key = new AsymmetricPrivateKey();
			// The key leaves the DSA instance as PKCS#8 before the using block disposes that
			// instance.
			key.ImportFromPrivateKeyInfo(dsa.ExportPkcs8PrivateKey(), null);
			return key;
		}
	}

	public byte[] ExportPrivateKeyBlob(AsymmetricPrivateKey key)
	{
		if (key == null)
			throw new ArgumentNullException("key");
		using (DSA dsa = DSA.Create())
		{
			dsa.ImportPkcs8PrivateKey(key.GetPrivateKeyInfo(), out _);
			return WriteBlob(dsa.ExportParameters(true), true);
		}
	}

	public PublicKeyInfo ImportPublicKey(byte[] data)
	{
		DSAParameters parameters = ReadBlob(data, false);
		using (DSA dsa = DSA.Create())
		{
			dsa.ImportParameters(parameters);
			return new PublicKeyInfo(dsa.ExportSubjectPublicKeyInfo());
		}
	}

	public byte[] ExportPublicKeyBlob(PublicKeyInfo key)
	{
		if (key == null)
			throw new ArgumentNullException("key");
		using (DSA dsa = DSA.Create())
		{
			dsa.ImportSubjectPublicKeyInfo(key.GetEncoded(), out _);
			return WriteBlob(dsa.ExportParameters(false), false);
		}
	}

	private DSAParameters ReadBlob(byte[] blob, bool requirePrivate)
	{
		if (blob == null)
			throw new ArgumentNullException("blob");
		if (blob.Length < 8)
			throw new CryptographicException("Invalid DSA key blob.");
		uint magic = ReadUInt32(blob, 0);
		// Gives the field length of each of p, g and y; for example, a 1024-bit key gives 128.
		int cbKey = (int)ReadUInt32(blob, 4);
		uint publicMagic = _version2 ? PublicMagicV2 : PublicMagic;
		uint privateMagic = _version2 ? PrivateMagicV2 : PrivateMagic;
		bool isPrivate = magic == privateMagic;
		// The magic must belong to this converter's layout, so a version 2 blob given to the
		// version 1 converter fails.
		if ((magic != publicMagic && !isPrivate) || (requirePrivate && !isPrivate))
			throw new CryptographicException("Invalid DSA key blob.");

		int offset = 8;
		int cbSeed = V1GroupSize;
		int cbGroup = V1GroupSize;
		if (_version2)
		{
			// These 8 bytes are skipped without any check.
			Take(blob, ref offset, 8); // hash algorithm and standard version
			cbSeed = (int)ReadUInt32(Take(blob, ref offset, 4), 0);
			cbGroup = (int)ReadUInt32(Take(blob, ref offset, 4), 0);
		}
		byte[] count = Take(blob, ref offset, 4);
		DSAParameters parameters = new DSAParameters();
		parameters.Seed = Take(blob, ref offset, cbSeed);
		parameters.Q = Take(blob, ref offset, cbGroup);
		parameters.P = Take(blob, ref offset, cbKey);
		parameters.G = Take(blob, ref offset, cbKey);
		parameters.Y = Take(blob, ref offset, cbKey);
		if (isPrivate)
			parameters.X = Take(blob, ref offset, cbGroup);

		// A counter of all ones marks a key without generation seed.
		if (count[0] == 0xFF && count[1] == 0xFF && count[2] == 0xFF && count[3] == 0xFF)
		{
			// With the seed dropped, Counter keeps its default of 0.
			parameters.Seed = null;
		}
		else
		{
			// The counter is read big-endian, unlike the header fields read through ReadUInt32.
			parameters.Counter = count[0] << 24 | count[1] << 16 | count[2] << 8 | count[3];
		}
		return parameters;
	}

	private byte[] WriteBlob(DSAParameters parameters, bool includePrivate)
	{
		int cbKey = parameters.P.Length;
		// Version 1 always uses a 20-byte field for q and x; Put throws if either value is longer.
		int cbGroup = _version2 ? parameters.Q.Length : V1GroupSize;
		byte[] seed = parameters.Seed;
		byte[] count = new byte[4];
		if (seed == null)
		{
			// Without a generation seed the counter and seed are filled with ones.
			seed = new byte[cbGroup];
			// The filler seed is as long as the group field, so it is 20 bytes in version 1.
			for (int i = 0; i < seed.Length; i++)
				seed[i] = 0xFF;
			for (int i = 0; i < count.Length; i++)
				count[i] = 0xFF;
		}
		else
		{
			count[0] = (byte)(parameters.Counter >> 24);
			count[1] = (byte)(parameters.Counter >> 16);
			count[2] = (byte)(parameters.Counter >> 8);
			count[3] = (byte)parameters.Counter;
		}

		// Version 1 holds magic, key length and counter (12 bytes); version 2 adds four 4-byte
		// fields (28 bytes).
		int headerSize = _version2 ? 28 : 12;
		// For example, a 1024-bit private version 1 blob with a 20-byte seed has 12 + 20 + 20 +
		// 384 + 20 = 456 bytes.
		int length = headerSize + seed.Length + cbGroup + 3 * cbKey + (includePrivate ? cbGroup : 0);
		byte[] blob = new byte[length];
		int offset = 0;
		WriteUInt32(blob, ref offset, includePrivate ? (_version2 ? PrivateMagicV2 : PrivateMagic) : (_version2 ? PublicMagicV2 : PublicMagic));
		WriteUInt32(blob, ref offset, (uint)cbKey);
		if (_version2)
		{
			// Hash algorithm follows the group size (SHA-256 for 32 bytes, SHA-512 above, else
			// SHA-1); keys over 1024 bits follow FIPS 186-3.
			WriteUInt32(blob, ref offset, cbGroup > 32 ? 2u : cbGroup == 32 ? 1u : 0u);
			// The standard version is always written as 1.
			WriteUInt32(blob, ref offset, 1u);
			WriteUInt32(blob, ref offset, (uint)seed.Length);
			WriteUInt32(blob, ref offset, (uint)cbGroup);
		}
		// The field order must match the reads in ReadBlob.
		Put(blob, ref offset, count, 4);
		Put(blob, ref offset, seed, seed.Length);
		Put(blob, ref offset, parameters.Q, cbGroup);
		Put(blob, ref offset, parameters.P, cbKey);
		Put(blob, ref offset, parameters.G, cbKey);
		Put(blob, ref offset, parameters.Y, cbKey);
		if (includePrivate)
			Put(blob, ref offset, parameters.X, cbGroup);
		return blob;
	}

	private static byte[] Take(byte[] blob, ref int offset, int count)
	{
		// Comparing against blob.Length - count avoids the overflow that offset + count could
		// reach with a large length read from the blob.
		if (count < 0 || offset > blob.Length - count)
			throw new CryptographicException("Invalid DSA key blob.");
		byte[] value = ByteArrayHelper.CopyRange(blob, offset, count);
		offset += count;
		return value;
	}

	/// <summary>
	/// Writes the value right-aligned into a field of the given length.
	/// </summary>
	private static void Put(byte[] blob, ref int offset, byte[] value, int fieldLength)
	{
		if (value.Length > fieldLength)
			throw new CryptographicException("DSA value does not fit the key blob.");
		// A shorter value keeps leading zeros from the new array; for example, a 19-byte q in a
		// 20-byte field starts one byte in.
		Array.Copy(value, 0, blob, offset + fieldLength - value.Length, value.Length);
		offset += fieldLength;
	}

	private static uint ReadUInt32(byte[] buffer, int offset)
	{
		// Reads little-endian, with the byte at offset as the lowest. ReadBlob checks for 8 bytes
		// before its first two calls, and later calls read arrays that Take returns.
		return (uint)(buffer[offset] | buffer[offset + 1] << 8 | buffer[offset + 2] << 16 | buffer[offset + 3] << 24);
	}

	private static void WriteUInt32(byte[] buffer, ref int offset, uint value)
	{
		buffer[offset] = (byte)value;
		buffer[offset + 1] = (byte)(value >> 8);
		buffer[offset + 2] = (byte)(value >> 16);
		buffer[offset + 3] = (byte)(value >> 24);
		offset += 4;
	}
}
