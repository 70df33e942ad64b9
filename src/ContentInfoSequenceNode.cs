using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Sequence node holding a distinguished name.
/// </summary>
internal class ContentInfoSequenceNode : Asn1Sequence
{
	DistinguishedName _name;

	/// <summary>
	/// Creates an empty instance to be filled when decoding.
	/// </summary>
	public ContentInfoSequenceNode()
	{ }

	/// <summary>
	/// Creates a new instance from a distinguished name.
	/// </summary>
	/// <param name="name">The distinguished name that this instance represents.</param>
	public ContentInfoSequenceNode(DistinguishedName name)
		: base(name.GetContent())
	{
		_name = name;
	}

	/// <summary>
	/// Gets the distinguished name.
	/// </summary>
	public DistinguishedName Attributes
	{
		get { return _name; }
	}


	public override IAsn1Node CreateNode(Asn1Type type, bool constructed, int position)
	{
		// Every child element must be a constructed set before the base class handles it.
		Asn1Encoder.CheckType(Asn1Type.Set, type, constructed);

		return base.CreateNode(type, constructed, position);
	}

	public override void Finish()
	{
		base.Finish();

		// The name is rebuilt from the collected content only after the base class has finished
		// gathering it.
		_name = new DistinguishedName(Content);
	}
}
