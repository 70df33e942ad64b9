/*
 * Decodes and encodes a signature block holding an algorithm identifier, a signature value and an
 * optional certificate chain. Children are created by tag as decoding reaches them, and Finish
 * rejects a block that lacks the algorithm or the signature. Save writes the chain only when it
 * holds certificates.
 */
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;
using System.Security.Cryptography;

internal class OcspRequestNode : IAsn1Node
{
	private AlgorithmIdentifier m_signatureAlgorithm;
	private SignatureValue m_signature;
	private SignerCertificateChain m_certificates;

	internal OcspRequestNode()
	{
	}

	void IAsn1Node.Begin(Asn1Type type, bool isConstructed, int length)
	{
		Asn1Encoder.IsBegin(Asn1Type.Sequence, type, isConstructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		switch (tag)
		{
			case 0:
				m_signatureAlgorithm = new AlgorithmIdentifier();
				return m_signatureAlgorithm;

			case 1:
				m_signature = new SignatureValue();
				return m_signature;

			case 65536:
				// Tag 65536 marks the chain, which is wrapped in a NodeAdapter with 0; Save uses
				// the same wrapping, so reading and writing handle the chain alike.
				m_certificates = new SignerCertificateChain(false);
				return new NodeAdapter(m_certificates, 0);

			default:
				return null;
		}
	}

	void IAsn1Node.Finish()
	{
		if (m_signatureAlgorithm == null)
			throw new CryptographicException("SignatureAlgorithm not found in OcspRequest.");

		if (m_signature == null)
			throw new CryptographicException("Signature not found in OcspRequest.");
	}

	void IAsn1Node.GrowNode(byte[] chunk, int offset, int length)
	{
		// ignore
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		var certificates = m_certificates;
		if (certificates == null || certificates.Count == 0)
		{
			writer.Add(m_signatureAlgorithm, m_signature);
			return;
		}

		writer.Add(m_signatureAlgorithm, m_signature, new NodeAdapter(m_certificates, 0));
	}
}
