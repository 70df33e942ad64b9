using System;
using System.Security.Cryptography.X509Certificates;

/// <summary>
/// X.500 distinguished name, kept in its DER form.
/// </summary>
public class DistinguishedName
{
	private readonly X500DistinguishedName _name;

	/// <summary>
	/// Parses a name such as "CN=server, O=Company".
	/// </summary>
	public DistinguishedName(string name)
	{
		if (name == null)
			throw new ArgumentNullException("name");
		_name = new X500DistinguishedName(name);
	}

	/// <summary>
	/// Reads a DER encoded name.
	/// </summary>
	public DistinguishedName(byte[] encoded)
	{
		if (encoded == null)
			throw new ArgumentNullException("encoded");
		_name = new X500DistinguishedName(encoded);
	}

	internal DistinguishedName(X500DistinguishedName name)
	{
		if (name == null)
			throw new ArgumentNullException("name");
		_name = name;
	}

	internal X500DistinguishedName X500Name { get { return _name; } }

	/// <summary>
	/// Returns the DER encoding.
	/// </summary>
	public byte[] ToArray()
	{
		return (byte[])_name.RawData.Clone();
	}

	public byte[] GetContent()
	{
		return ToArray();
	}

	internal byte[] dfy()
	{
		return ToArray();
	}

	/// <summary>
	/// Gets the value of the first common name (CN) attribute, or null.
	/// </summary>
	public string GetCommonName()
	{
		return GetAttribute("2.5.4.3");
	}

	internal string dfu()
	{
		return GetCommonName();
	}

	/// <summary>
	/// Gets the value of the first attribute with the OID, or null.
	/// </summary>
	public string GetAttribute(string oid)
	{
		foreach (X500RelativeDistinguishedName rdn in _name.EnumerateRelativeDistinguishedNames())
		{
			if (!rdn.HasMultipleElements && rdn.GetSingleElementType().Value == oid)
				return rdn.GetSingleElementValue();
		}
		return null;
	}

	/// <summary>
	/// The name as text, most significant attribute last (e.g. "CN=server, O=Company").
	/// </summary>
	public string ToDisplayString()
	{
		return _name.Decode(X500DistinguishedNameFlags.Reversed);
	}

	public override string ToString()
	{
		return ToDisplayString();
	}

	/// <summary>
	/// Names are equal when their encodings are equal.
	/// </summary>
	public override bool Equals(object obj)
	{
		DistinguishedName other = obj as DistinguishedName;
		if (other == null)
			return false;
		return Rebex.Security.Cryptography.Asn1.Asn1Value.ArraysEqual(_name.RawData, other._name.RawData);
	}

	public override int GetHashCode()
	{
		byte[] raw = _name.RawData;
		int hash = raw.Length;
		for (int i = 0; i < raw.Length; i++)
			hash = hash * 31 + raw[i];
		return hash;
	}
}
