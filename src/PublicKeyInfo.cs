using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// SubjectPublicKeyInfo: SEQUENCE { algorithm AlgorithmIdentifier, subjectPublicKey BIT STRING }.
/// </summary>
public class PublicKeyInfo : IAsn1Node
{
	private AlgorithmIdentifier _algorithm;
	private SignatureValue _key;

	public PublicKeyInfo()
	{
	}

	/// <summary>
	/// Creates the key info from the algorithm and the public key bytes.
	/// </summary>
	public PublicKeyInfo(AlgorithmIdentifier algorithm, byte[] keyBytes)
	{
		if (algorithm == null)
			throw new ArgumentNullException("algorithm");
		if (keyBytes == null)
			throw new ArgumentNullException("keyBytes");
		_algorithm = algorithm;
		_key = new SignatureValue(keyBytes, 0);
	}

	/// <summary>
	/// Creates the key info of an elliptic-curve public key.
	/// </summary>
	internal PublicKeyInfo(EcKeyBlob blob)
		: this(Algorithms.GetEllipticKeyAlgorithmIdentifier(blob.Curve), blob.Q)
	{
	}

	/// <summary>
	/// Reads a DER encoded SubjectPublicKeyInfo.
	/// </summary>
	public PublicKeyInfo(byte[] encoded)
	{
		if (encoded == null)
			throw new ArgumentNullException("encoded");
		Asn1Encoder.Decode(this, encoded);
	}

	/// <summary>
	/// The key algorithm (with parameters such as the curve).
	/// </summary>
	public AlgorithmIdentifier KeyAlgorithm { get { return _algorithm; } }

	/// <summary>
	/// The public key bytes (the content of the BIT STRING).
	/// </summary>
	public byte[] GetKeyBytes()
	{
		return _key == null ? null : (byte[])_key.Value.Clone();
	}

	public byte[] GetPublicKeyBytes()
	{
		return GetKeyBytes();
	}

	/// <summary>
	/// The curve and point of an elliptic-curve key.
	/// </summary>
	internal EcKeyBlob GetBlob()
	{
		return new EcKeyBlob { Curve = Algorithms.GetCurveOid(_algorithm), Q = GetKeyBytes() };
	}

	/// <summary>
	/// Returns the DER encoded SubjectPublicKeyInfo.
	/// </summary>
	public byte[] GetEncoded()
	{
		return Asn1Writer.Serialize(this);
	}

	public byte[] ToArray()
	{
		return GetEncoded();
	}

	/// <summary>
	/// Returns the RSA parameters of an RSA key.
	/// </summary>
	public RSAParameters ToRsaParameters()
	{
		using (RSA rsa = RSA.Create())
		{
			rsa.ImportSubjectPublicKeyInfo(GetEncoded(), out _);
			return rsa.ExportParameters(false);
		}
	}

	void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
	{
		Asn1Encoder.CheckExpected(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
	{
		switch (position)
		{
			case 0:
				_algorithm = new AlgorithmIdentifier();
				return _algorithm;
			case 1:
				_key = new SignatureValue();
				return _key;
			default:
				throw new CryptographicException("Invalid public key info.");
		}
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Finish()
	{
		if (_algorithm == null || _key == null)
			throw new CryptographicException("Invalid public key info.");
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		writer.WriteSequence(_algorithm, _key);
	}
}
