using System;
using System.Security.Cryptography;

/// <summary>
/// Process-wide cryptography settings and the shared source of cryptographic randomness.
/// </summary>
internal static class CryptoSettings
{
	private static readonly RandomNumberGenerator _random = RandomNumberGenerator.Create();

	/// <summary>
	/// When set, algorithms not approved by FIPS 140 (MD5, Brainpool, Curve25519...) are refused.
	/// </summary>
	public static bool UseFipsAlgorithmsOnly { get; set; }

	public static bool Is64BitOperatingSystem => Environment.Is64BitOperatingSystem;

	/// <summary>
	/// CNG (bcrypt.dll) exists only on Windows.
	/// </summary>
	public static bool IsBCryptSupported => OperatingSystem.IsWindows();

	public static RandomNumberGenerator CreateRandomNumberGenerator() => RandomNumberGenerator.Create();

	/// <summary>
	/// Returns the shared random number generator.
	/// </summary>
	public static RandomNumberGenerator vqa() => _random;

	/// <summary>
	/// Returns the given number of random bytes.
	/// </summary>
	public static byte[] vqb(int count)
	{
		byte[] bytes = new byte[count];
		RandomNumberGenerator.Fill(bytes);
		return bytes;
	}

	public static byte[] InitBytes(int count) => vqb(count);
}
