/*
 * Decodes and encodes one request entry: a certificate identifier followed by optional request
 * extensions. During decoding, CreateNode allocates children by tag, and Finish checks that the
 * identifier arrived and makes any extensions read-only. When saving, extensions are written only
 * if there is at least one.
 */
using Rebex.Security.Cryptography.Asn1;
using System;
using System.Security.Cryptography;

internal class OcspRequestEntry : IAsn1Node
{
	private CertId m_certId;
	private RequestExtensions m_requestExtensions;

	internal OcspRequestEntry()
	{
	}

	public OcspRequestEntry(CertId certId)
	{
		m_certId = certId;
	}

	public CertId Name { get { return m_certId; } }

	public RequestExtensions Extensions
	{
		get
		{
			// Reading Extensions on an entry without any creates and keeps an empty set, which
			// Save still leaves out because its count is zero.
			if (m_requestExtensions != null)
				return m_requestExtensions;

			m_requestExtensions = RequestExtensions.Create(Array.Empty<OcspExtension>());
			return m_requestExtensions;
		}
	}

	void IAsn1Node.Begin(Asn1Type type, bool isConstructed, int tag)
	{
		Asn1Encoder.IsBegin(Asn1Type.Sequence, type, isConstructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		switch (tag)
		{
			case 0:
				m_certId = new CertId();
				return m_certId;

			case 65536:
				m_requestExtensions = new RequestExtensions();
				return new NodeAdapter(m_requestExtensions, 0);

			default:
				return null;
		}
	}

	void IAsn1Node.Finish()
	{
		if (m_certId == null)
			throw new CryptographicException("CertID not found in OcspRequest.");

		if (m_requestExtensions != null)
			m_requestExtensions.MakeReadOnly();
	}

	void IAsn1Node.GrowNode(byte[] chunk, int offset, int length)
	{
		// ignore
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		var extensions = m_requestExtensions;
		if (extensions == null || extensions.Count == 0)
		{
			writer.Add(m_certId);
			return;
		}

		writer.Add(m_certId, new NodeAdapter(m_requestExtensions, 0));
	}
}
