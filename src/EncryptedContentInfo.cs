/*
 * Holds the encrypted-content part of an ASN.1 structure: a content type, a content encryption
 * algorithm and optional encrypted data. When decoding, the ASN.1 reader calls Begin to require a
 * sequence, then CreateNode for each child to create and return the matching field, then Finish to
 * check the required fields. Save writes the same fields back in order. GetSymmetricAlgorithm
 * turns the stored algorithm identifier into a cipher.
 */
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Encrypted content info representation.
/// </summary>
internal class EncryptedContentInfo : IAsn1Node
{
	Asn1Codec _contentInfoType;
	EncryptedContentData _encryptedContent;
	AlgorithmIdentifier _contentEncryptionAlgorithm;

	internal EncryptedContentData GetEncryptedContent()
	{
		return _encryptedContent;
	}

	/// <summary>
	/// Creates an empty instance to be filled when decoding.
	/// </summary>
	public EncryptedContentInfo()
	{}

	/// <summary>
	/// Creates an instance from a content info and an encryption algorithm.
	/// </summary>
	public EncryptedContentInfo(ContentInfo contentInfo, AlgorithmIdentifier encryptionAlgorithm)
	{
		_contentInfoType = new Asn1Codec(contentInfo.ContentType);
		_encryptedContent = contentInfo.GetEncryptedContent();
		_contentEncryptionAlgorithm = encryptionAlgorithm;
	}


	/// <summary>
	/// Gets a copy of this instance.
	/// </summary>
	public EncryptedContentInfo Clone()
	{
		// The type and algorithm objects are shared with the copy, while the encrypted content
		// goes through its own Clone, so null stays null.
		EncryptedContentInfo result = new EncryptedContentInfo();
		result._contentInfoType = _contentInfoType;
		result._contentEncryptionAlgorithm = _contentEncryptionAlgorithm;
		result._encryptedContent = _encryptedContent != null ? _encryptedContent.Clone() : null;

		return result;
	}

	/// <summary>
	/// Gets content type of encrypted content.
	/// </summary>
	public Asn1Codec ContentType
	{
		get { return _contentInfoType; }
	}

	/// <summary>
	/// Content encryption algorithm.
	/// </summary>
	public AlgorithmIdentifier ContentEncryptionAlgorithm
	{
		get { return _contentEncryptionAlgorithm; }
	}


	void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
	{
		Asn1Encoder.CheckType(Asn1Type.Sequence, type, constructed);
	}

	/// <summary>
	/// Positions 0 and 1 fill the type and algorithm, position 65536 fills the encrypted content
	/// through a TaggedNode with tag 0, and any other child gets null.
	/// </summary>
	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
	{
		switch (position)
		{
			case 0:
				_contentInfoType = new Asn1Codec();
				return _contentInfoType;
			case 1:
				_contentEncryptionAlgorithm = new AlgorithmIdentifier();
				return _contentEncryptionAlgorithm;
			case 65536:
				_encryptedContent = new EncryptedContentData();
				return new TaggedNode(_encryptedContent, 0, Asn1Type.OctetString);
			default:
				return null;
		}
	}

	void IAsn1Node.GrowNode(byte[] content, int offset, int length)
	{ }

	/// <summary>
	/// Encrypted content is optional here, so only the type and algorithm are required.
	/// </summary>
	void IAsn1Node.Finish()
	{
		if (_contentInfoType == null)
			throw new CryptographicException("Content info does not contain a type.");
		if (_contentEncryptionAlgorithm == null)
			throw new CryptographicException("Content info does not contain an encryption algorithm.");
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		// With no encrypted content the tagged element is left out and only two children are
		// written.
		if (_encryptedContent == null)
		{
			writer.WriteSequence(
				_contentInfoType,
				_contentEncryptionAlgorithm);
		}
		else
		{
			writer.WriteSequence(
				_contentInfoType,
				_contentEncryptionAlgorithm,
				new TaggedNode(new ContentWrapper(_encryptedContent), 0, Asn1Type.Sequence));
		}
	}

	/// <summary>
	/// Delegates to the algorithm identifier, which Finish guarantees after decoding.
	/// </summary>
	internal SymmetricKeyAlgorithm GetSymmetricAlgorithm()
	{
		return _contentEncryptionAlgorithm.ToSymmetricAlgorithm();
	}
}
