using System.Formats.Asn1;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Lookups between AlgorithmIdentifier values and curves.
/// </summary>
internal static partial class Algorithms
{
	/// <summary>
	/// The curve OID of an elliptic-curve key algorithm: the OID in its parameters for
	/// id-ecPublicKey, the algorithm OID itself for X25519 and Ed25519; null otherwise.
	/// </summary>
	public static string GetCurveOid(AlgorithmIdentifier algorithm)
	{
		if (algorithm == null || algorithm.Oid == null)
			return null;
		string oid = algorithm.Oid.Value;
		if (oid == AsymmetricKeyAlgorithm.X25519Oid || oid == AsymmetricKeyAlgorithm.Ed25519Oid)
			return oid;
		byte[] parameters = algorithm.Parameters;
		if (parameters == null || parameters.Length == 0 || parameters[0] != 6)
			return null;
		return new AsnReader(parameters, AsnEncodingRules.DER).ReadObjectIdentifier();
	}

	/// <summary>
	/// The key algorithm identifier of keys on the curve given by name or OID: id-ecPublicKey
	/// with the curve OID as parameters, or the X25519/Ed25519 OID.
	/// </summary>
	public static AlgorithmIdentifier GetEllipticKeyAlgorithmIdentifier(string name)
	{
		string oid = GetCurveOid(name);
		if (oid == null)
			throw new System.Security.Cryptography.CryptographicException("Unsupported curve (" + name + ").");
		if (oid == AsymmetricKeyAlgorithm.X25519Oid || oid == AsymmetricKeyAlgorithm.Ed25519Oid)
			return new AlgorithmIdentifier(oid);
		var writer = new AsnWriter(AsnEncodingRules.DER);
		writer.WriteObjectIdentifier(oid);
		return new AlgorithmIdentifier(AsymmetricKeyAlgorithm.EcPublicKeyOid, writer.Encode());
	}
}
