using System;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// SEC1 ECPrivateKey: SEQUENCE { version INTEGER (1), privateKey OCTET STRING, parameters [0]
/// EXPLICIT OBJECT IDENTIFIER OPTIONAL, publicKey [1] EXPLICIT BIT STRING OPTIONAL }.
/// </summary>
internal class CngKeyNameHelper : IAsn1Node
{
	/// <summary>
	/// The private scalar as stored (big-endian).
	/// </summary>
	internal sealed class PrivateKeyValue
	{
		internal byte[] rawKey;
	}

	private Asn1Value _version;
	private Asn1OctetString _privateKey;
	private Asn1Codec _curve;
	private SignatureValue _publicKey;

	public CngKeyNameHelper()
	{
	}

	/// <summary>
	/// Creates the key from the private scalar, the uncompressed public point (or null) and the
	/// curve OID (or null).
	/// </summary>
	public CngKeyNameHelper(byte[] privateKey, byte[] publicKey, ObjectIdentifier curve)
	{
		if (privateKey == null)
			throw new ArgumentNullException("privateKey");
		_version = new Asn1Value(1);
		_privateKey = new Asn1OctetString(privateKey);
		if (curve != null)
			_curve = new Asn1Codec(curve);
		if (publicKey != null)
			_publicKey = new SignatureValue(publicKey, 0);
	}

	internal PrivateKeyValue PrivateKey
	{
		get { return _privateKey == null ? null : new PrivateKeyValue { rawKey = _privateKey.Value }; }
	}

	internal SignatureValue PublicKey { get { return _publicKey; } }

	internal ObjectIdentifier Curve { get { return _curve == null ? null : _curve.ObjectIdentifier; } }

	/// <summary>
	/// Re-encodes an ECPrivateKey with the named curve's OID as its parameters and the private
	/// scalar padded to the curve size.
	/// </summary>
	public static byte[] NormalizePrivateKey(byte[] ecPrivateKey, string curveName)
	{
		CngKeyNameHelper key = new CngKeyNameHelper();
		Asn1Encoder.Decode(key, ecPrivateKey);

		string curveOid = Algorithms.GetCurveOid(curveName);
		ObjectIdentifier curve = curveOid != null ? new ObjectIdentifier(curveOid) : key.Curve;

		byte[] scalar = Asn1Value.ToPositiveIntegerArray(key._privateKey.Value);
		int size = key._publicKey != null && key._publicKey.Value.Length > 1 ? (key._publicKey.Value.Length - 1) / 2 : scalar.Length;
		if (scalar.Length < size)
		{
			byte[] padded = new byte[size];
			Buffer.BlockCopy(scalar, 0, padded, size - scalar.Length, scalar.Length);
			scalar = padded;
		}

		return Asn1Writer.WritePrivateKey(new CngKeyNameHelper(scalar, key._publicKey == null ? null : key._publicKey.Value, curve));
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
				_version = new Asn1Value();
				return _version;
			case 1:
				_privateKey = new Asn1OctetString();
				return _privateKey;
			case 0x10000:
				_curve = new Asn1Codec();
				return new NodeAdapter(_curve, 0);
			case 0x10001:
				_publicKey = new SignatureValue();
				return new NodeAdapter(_publicKey, 1);
			default:
				return null;
		}
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Finish()
	{
		if (_version == null || _privateKey == null)
			throw new CryptographicException("Invalid EC private key.");
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		IAsn1Node[] nodes;
		if (_curve != null && _publicKey != null)
			nodes = new IAsn1Node[] { _version, _privateKey, new NodeAdapter(_curve, 0), new NodeAdapter(_publicKey, 1) };
		else if (_curve != null)
			nodes = new IAsn1Node[] { _version, _privateKey, new NodeAdapter(_curve, 0) };
		else if (_publicKey != null)
			nodes = new IAsn1Node[] { _version, _privateKey, new NodeAdapter(_publicKey, 1) };
		else
			nodes = new IAsn1Node[] { _version, _privateKey };
		writer.WriteSequence(nodes);
	}
}
