/*
 * Holds a DigestInfo SEQUENCE, made of a digest algorithm identifier and the digest bytes. It is
 * built either from an OID and a digest for saving, or by the ASN.1 decoder through the IAsn1Node
 * callbacks. While parsing, Begin requires a constructed SEQUENCE, CreateNode creates each child
 * by its position, and Finish rejects input that lacks either field.
 */
using System.Security.Cryptography;

using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

// "A.2.4.  DigestInfo" (http://www.ietf.org/rfc/rfc3447.txt)
//
// DigestInfo ::= SEQUENCE {
//	digestAlgorithm DigestAlgorithm,
//	digest Digest
// }
//
// DigestAlgorithm ::= AlgorithmIdentifier
// Digest ::= OCTET STRING

internal class DigestInfo : IAsn1Node
{
	private AlgorithmIdentifier _digestAlgorithm;
	private Asn1OctetString _digest;

	public DigestInfo()
	{ }

	public DigestInfo(ObjectIdentifier digestAlgorithm, byte[] digest)
	{
		// The algorithm parameters are an explicit ASN.1 NULL, created by the factory.
		_digestAlgorithm = new AlgorithmIdentifier(digestAlgorithm, new AlgorithmParamsFactory().CreateNull());
		_digest = new Asn1OctetString(digest, false);
	}

	/// <summary>
	/// Both getters read fields that are set only by the value constructor or by a parse that
	/// reached them.
	/// </summary>
	public ObjectIdentifier DigestAlgorithm { get { return _digestAlgorithm.Oid; } }
	public byte[] Digest { get { return _digest.Content; } }

	#region Asn1 parser implementation

	void IAsn1Node.Begin(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int nodeIndex)
	{
		Asn1Encoder.CheckExpected(Rebex.Security.Cryptography.Asn1.Asn1Type.Sequence, type, isConstructed);
	}
	IAsn1Node IAsn1Node.CreateNode(Rebex.Security.Cryptography.Asn1.Asn1Type type, bool isConstructed, int nodeIndex)
	{
		// Position 0 is the algorithm identifier and position 1 is the octet string; any later
		// element gets null instead of a node.
		switch (nodeIndex)
		{
			case 0:
				return _digestAlgorithm = new AlgorithmIdentifier();
			case 1:
				return _digest = new Asn1OctetString();
			default:
				return null;
		}
	}
	void IAsn1Node.GrowNode(byte[] data, int offset, int count)
	{ }
	void IAsn1Node.Finish()
	{
		// For example, a SEQUENCE holding only an algorithm identifier leaves _digest null and
		// fails here.
		if (_digestAlgorithm == null)
			throw new CryptographicException("Digest algorithm not found in DigestInfo.");
		if (_digest == null)
			throw new CryptographicException("Digest not found in DigestInfo.");
	}

	#endregion

	#region ASN encoder

	public void Save(Asn1Writer output)
	{
		output.WriteSequence(new IAsn1Node[] { _digestAlgorithm, _digest });
	}

	#endregion
}
