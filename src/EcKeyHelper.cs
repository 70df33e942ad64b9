using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;

/// <summary>
/// Elliptic-curve helpers shared by the key blob converters and the platform EC keys.
/// </summary>
internal static class EcKeyHelper
{
	/// <summary>
	/// Returns the coordinate size in bytes of an uncompressed point (0x04, X, Y).
	/// </summary>
	public static int GetKeySizeFromPoint(byte[] point)
	{
		if (point == null)
			throw new ArgumentNullException("point");
		if (point.Length < 3 || point[0] != 0x04 || (point.Length - 1) % 2 != 0)
			throw new CryptographicException("Unsupported EC point format.");
		return (point.Length - 1) / 2;
	}

	/// <summary>
	/// Turns a curve name or OID into the platform's curve.
	/// </summary>
	public static ECCurve GetECCurve(string curve)
	{
		string oid = AsymmetricKeyAlgorithm.GetCurveOid(curve);
		if (oid == null)
			throw new CryptographicException("Unsupported EC curve.");
		return ECCurve.CreateFromValue(oid);
	}

	/// <summary>
	/// The curve used to probe whether the platform offers the Brainpool curves.
	/// </summary>
	public static ECCurve GetBrainpoolParameters()
	{
		return ECCurve.NamedCurves.brainpoolP256r1;
	}
}
