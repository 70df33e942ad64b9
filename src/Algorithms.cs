using System;
using System.Security.Cryptography;
using Rebex.IO;
using Rebex.Security.Cryptography;

/// <summary>
/// Lookups between algorithm names (such as "ecdsa-sha2-nistp256", "ecdh-sha2-nistp384",
/// "rsa-2048", "SHA256"), curve OIDs and algorithm ids.
/// </summary>
internal static partial class Algorithms
{
	private const string ECDsaPrefix = "ecdsa-sha2-";
	private const string ECDHPrefix = "ecdh-sha2-";

	/// <summary>
	/// OID of the curve named by an algorithm name, a curve name or a curve OID; null when unknown.
	/// </summary>
	public static string GetCurveOid(string name)
	{
		if (name == null)
			return null;
		return AsymmetricKeyAlgorithm.GetCurveOid(StripPrefix(name));
	}

	/// <summary>
	/// The hash that goes with a curve: SHA-256 up to 256 bits, SHA-384 up to 384 bits, SHA-512
	/// above.
	/// </summary>
	public static HashingAlgorithmId GetDefaultHashingAlgorithmId(string name)
	{
		switch (GetCurveOid(name))
		{
			case "1.3.132.0.34":
			case "1.3.36.3.3.2.8.1.1.11":
				return HashingAlgorithmId.SHA384;
			case "1.3.132.0.35":
			case "1.3.36.3.3.2.8.1.1.13":
			case "1.3.101.112":
				return HashingAlgorithmId.SHA512;
			default:
				return HashingAlgorithmId.SHA256;
		}
	}

	/// <summary>
	/// The hash id of a hash name such as "SHA256"; 0 for a name with no single hash (MD5SHA1).
	/// </summary>
	public static HashingAlgorithmId GetHashAlgorithmId(string name)
	{
		if (name != null && Enum.TryParse(name.Replace("-", ""), true, out HashingAlgorithmId id) && Enum.IsDefined(typeof(HashingAlgorithmId), id))
			return id;
		return 0;
	}

	public static void CheckSupported(ChecksumAlgorithm algorithm, string paramName)
	{
		if (!HashingAlgorithm.IsSupported((HashingAlgorithmId)algorithm))
			throw new ArgumentException("Unsupported checksum algorithm.", paramName);
	}

	/// <summary>
	/// Algorithm and key size (bits, 0 when not named) of a key algorithm name: "rsa", "rsa-2048",
	/// "dsa-1024", "ecdsa-sha2-nistp256", "ecdh-sha2-nistp384", "ed25519", "curve25519" or
	/// "diffie-hellman...".
	/// </summary>
	public static bool TryGetAlgorithmInfo(string name, out AsymmetricKeyAlgorithmId algorithm, out int keySize)
	{
		algorithm = 0;
		keySize = 0;
		if (name == null)
			return false;

		string lower = name.ToLowerInvariant();
		if (lower.StartsWith(ECDsaPrefix, StringComparison.Ordinal) || lower.StartsWith(ECDHPrefix, StringComparison.Ordinal))
		{
			string oid = GetCurveOid(lower);
			if (oid == null)
				return false;
			algorithm = lower.StartsWith(ECDsaPrefix, StringComparison.Ordinal) ? AsymmetricKeyAlgorithmId.ECDsa : AsymmetricKeyAlgorithmId.ECDH;
			keySize = GetCurveSize(oid);
			return true;
		}
		if (lower == "ed25519" || lower == "ssh-ed25519")
		{
			algorithm = AsymmetricKeyAlgorithmId.EdDsa;
			keySize = 256;
			return true;
		}
		if (lower.StartsWith("curve25519", StringComparison.Ordinal) || lower == "x25519")
		{
			algorithm = AsymmetricKeyAlgorithmId.ECDH;
			keySize = 256;
			return true;
		}
		if (lower.StartsWith("diffie-hellman", StringComparison.Ordinal) || lower.StartsWith("dh", StringComparison.Ordinal))
		{
			algorithm = AsymmetricKeyAlgorithmId.DiffieHellman;
			keySize = ParseTrailingNumber(lower);
			return true;
		}
		if (lower.StartsWith("rsa", StringComparison.Ordinal))
		{
			algorithm = AsymmetricKeyAlgorithmId.RSA;
			keySize = ParseTrailingNumber(lower);
			return true;
		}
		if (lower.StartsWith("dsa", StringComparison.Ordinal))
		{
			algorithm = AsymmetricKeyAlgorithmId.DSA;
			keySize = ParseTrailingNumber(lower);
			return true;
		}
		return false;
	}

	private static int GetCurveSize(string oid)
	{
		switch (oid)
		{
			case "1.3.132.0.34":
			case "1.3.36.3.3.2.8.1.1.11":
				return 384;
			case "1.3.132.0.35":
				return 521;
			case "1.3.36.3.3.2.8.1.1.13":
				return 512;
			default:
				return 256;
		}
	}

	private static int ParseTrailingNumber(string name)
	{
		int end = name.Length;
		int start = end;
		while (start > 0 && char.IsDigit(name[start - 1]))
			start--;
		if (start == end || end - start > 6)
			return 0;
		return int.Parse(name.Substring(start, end - start), System.Globalization.CultureInfo.InvariantCulture);
	}

	private static string StripPrefix(string name)
	{
		if (name.StartsWith(ECDsaPrefix, StringComparison.OrdinalIgnoreCase))
			return name.Substring(ECDsaPrefix.Length);
		if (name.StartsWith(ECDHPrefix, StringComparison.OrdinalIgnoreCase))
			return name.Substring(ECDHPrefix.Length);
		return name;
	}
}
