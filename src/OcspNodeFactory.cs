/*
 * Holds either an issuer name wrapped in a sequence node or a key wrapped in an octet string, and
 * maps tags 65537 and 65538 to new empty nodes of those kinds, returning null otherwise.
 */
using Rebex.Security.Cryptography.Asn1;

internal class OcspNodeFactory
{
	private ContentInfoSequenceNode m_issuerName;
	private Asn1OctetString m_issuerKeyHash;

	internal OcspNodeFactory()
	{
	}

	public OcspNodeFactory(DistinguishedName issuerName)
	{
		m_issuerName = new ContentInfoSequenceNode(issuerName);
	}

	public OcspNodeFactory(byte[] publicKey)
	{
		m_issuerKeyHash = new Asn1OctetString(publicKey);
	}

	public static IAsn1Node CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		switch (tag)
		{
			case 65537:
				return new ContentInfoSequenceNode();

			case 65538:
				return new Asn1OctetString();

			default:
				return null;
		}
	}
}
