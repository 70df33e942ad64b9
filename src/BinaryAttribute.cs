using System;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Attribute made of an identifier and an encoded value.
/// </summary>
internal class BinaryAttribute : IAsn1Node
{
	readonly Asn1Codec _identifier;
	readonly Asn1Sequence _value;


	/// <summary>
	/// Creates an empty instance to be filled when decoding.
	/// </summary>
	public BinaryAttribute()
	{
		_identifier = new Asn1Codec();
		_value = new Asn1Sequence();
	}

	/// <summary>
	/// Creates an instance from an identifier and a value.
	/// </summary>
	public BinaryAttribute(ObjectIdentifier identifier, IAsn1Node Value)
	{
		_identifier = new Asn1Codec(identifier);
		// The value node is encoded here, and its encoding is held as sequence content that
		// EncryptedKey returns.
		_value = new Asn1Sequence(Asn1Writer.Save(Value));
	}


	/// <summary>
	/// Attribute's identifier.
	/// </summary>
	public ObjectIdentifier KeyIdentifier
	{
		get { return _identifier.Value; }
	}

	/// <summary>
	/// Attribute's encoded value.
	/// </summary>
	public byte[] EncryptedKey
	{
		get { return _value.Content; }
	}


	void IAsn1Node.Begin(Asn1Type type, bool constructed, int position)
	{
		Asn1Encoder.CheckType(Asn1Type.Sequence, type, constructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool constructed, int position)
	{
		// Position 0 is the identifier and 1 the value; further elements get no node.
		switch (position)
		{
			case 0:
				return _identifier;
			case 1:
				return _value;
			default:
				return null;
		}
	}

	void IAsn1Node.GrowNode(byte[] content, int offset, int length)
	{ }

	/// <summary>
	/// Both fields are set in every constructor, so they are never null here, though they stay
	/// empty if absent from the input.
	/// </summary>
	void IAsn1Node.Finish()
	{ }

	void IAsn1Node.Save(Asn1Writer writer)
	{
		writer.WriteSequence(_identifier, _value);
	}
}
