/*
 * Models a version, subject name, public key info and optional extension set as an ASN.1 Sequence
 * that can be decoded and written. CreateNode fills fields from child tags 0, 1 and 2 and routes
 * tag 65536 into the extension set. Finish then rejects input missing any of the first three
 * before calling mnw on the key info and making the extensions read-only. Save emits the three
 * required members in order and appends the tagged Set only when extensions are non-empty.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Cryptography.Asn1;

internal class PublicKeyChallenge : IAsn1Node
{
	private Asn1Value version;
	private ContentInfoSequenceNode subject;
	private PublicKeyInfo publicKeyInfo;
	private ExtensionCollection2 extensions = new ExtensionCollection2();

	internal PublicKeyChallenge()
	{
		// New instances start with version 0, so a built object has a version even without
		// decoding.
		version = new Asn1Value(0);
	}

	public DistinguishedName Subject
	{
		get
		{
			// Throws NullReferenceException when no subject has been decoded or assigned,
			// including after assigning null.
			return subject.Attributes;
		}

		set
		{
			if (value != null)
			{
				subject = new ContentInfoSequenceNode(value);
			}
			else
			{
				subject = null;
			}
		}
	}

	public ExtensionCollection2 Extensions => extensions;

	public PublicKeyInfo PublicKeyInfo
	{
		get
		{
			return publicKeyInfo;
		}

		set
		{
			publicKeyInfo = value;
		}
	}

	void IAsn1Node.Begin(Asn1Type type, bool isConstructed, int tag)
	{
		Asn1Encoder.vja(Asn1Type.Sequence, type, isConstructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		switch (tag)
		{
		case 0:
			version = new Asn1Value();
			return version;
		case 1:
			subject = new ContentInfoSequenceNode();
			return subject;
		case 2:
			publicKeyInfo = new PublicKeyInfo();
			return publicKeyInfo;
		case 65536:
			return new TaggedNode(extensions, 0, Asn1Type.Set);
		default:
			return null;
		}
	}

	void IAsn1Node.GrowNode(byte[] buffer, int offset, int count)
	{
	}

	void IAsn1Node.Finish()
	{
		if (version == null)
		{
			throw new CryptographicException("Version not found in public key and challenge.");
		}

		if (subject == null)
		{
			throw new CryptographicException("Subject not found in public key and challenge.");
		}

		if (publicKeyInfo == null)
		{
			throw new CryptographicException("Public key info not found in public key and challenge.");
		}

		publicKeyInfo.mnw();
		extensions.MakeReadOnly();
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		if (extensions.Count > 0)
		{
			writer.tsn(version, subject, publicKeyInfo, new TaggedNode(extensions, 0, Asn1Type.Set));
		}
		else
		{
			writer.tsn(version, subject, publicKeyInfo);
		}
	}
}
