using System;

/// <summary>
/// Reports which CNG algorithms and behaviours the running Windows version offers.
/// </summary>
internal static class AlgorithmSupport
{
	/// <summary>
	/// Brainpool curves and secp256k1 are available through CNG from Windows 10 on.
	/// </summary>
	public static bool IsBrainpoolAndSecP256K1Supported()
	{
		return OperatingSystem.IsWindowsVersionAtLeast(10);
	}

	/// <summary>
	/// Curve25519 is available through CNG from Windows 10 on.
	/// </summary>
	public static bool IsCurve25519Supported()
	{
		return OperatingSystem.IsWindowsVersionAtLeast(10);
	}

	/// <summary>
	/// Windows Vista's CNG fails a symmetric transform of empty buffers, so there the transform
	/// is skipped and reports zero bytes.
	/// </summary>
	public static bool UseWorkaroundForVistaOrCompactAndSymmetricAlgorithmAndEmptyBuffers(byte[] inputBuffer, byte[] outputBuffer)
	{
		bool isVista = OperatingSystem.IsWindows() && !OperatingSystem.IsWindowsVersionAtLeast(6, 1);
		return isVista && (inputBuffer == null || inputBuffer.Length == 0 || outputBuffer == null || outputBuffer.Length == 0);
	}
}
