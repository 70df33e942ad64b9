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

	/// <summary>
	/// Takes platform EC parameters apart into a key blob; the curve becomes its OID.
	/// </summary>
	public static EcKeyBlob FromParameters(ECParameters parameters)
	{
		string curve = AsymmetricKeyAlgorithm.GetCurveOid(parameters.Curve.Oid?.Value ?? parameters.Curve.Oid?.FriendlyName);
		if (curve == null)
			throw new CryptographicException("Unsupported EC curve.");
		int size = Math.Max(parameters.Q.X.Length, parameters.Q.Y.Length);
		byte[] point = new byte[1 + 2 * size];
		point[0] = 0x04;
		parameters.Q.X.CopyTo(point, 1 + size - parameters.Q.X.Length);
		parameters.Q.Y.CopyTo(point, 1 + 2 * size - parameters.Q.Y.Length);
		return new EcKeyBlob { Curve = curve, Q = point, D = parameters.D };
	}

	/// <summary>
	/// A key blob holding a raw uncompressed public point; the point carries no curve, so the
	/// caller sets it.
	/// </summary>
	public static EcKeyBlob ParsePublicKey(byte[] rawPublicKey)
	{
		GetKeySizeFromPoint(rawPublicKey);
		return new EcKeyBlob { Q = (byte[])rawPublicKey.Clone() };
	}

	/// <summary>
	/// Turns a key blob into platform EC parameters (with D when the blob has it).
	/// </summary>
	public static ECParameters GetECParameters(EcKeyBlob blob)
	{
		if (blob == null)
			throw new ArgumentNullException("blob");
		int size = GetKeySizeFromPoint(blob.Q);
		return new ECParameters
		{
			Curve = GetECCurve(blob.Curve),
			Q = new ECPoint { X = blob.Q.AsSpan(1, size).ToArray(), Y = blob.Q.AsSpan(1 + size, size).ToArray() },
			D = blob.D,
		};
	}
}
