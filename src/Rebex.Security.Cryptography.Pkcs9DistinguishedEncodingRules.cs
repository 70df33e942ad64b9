/*
 * Holds an object identifier string with a friendly name and turns it into ASN.1 bytes through
 * Asn1Codec and Asn1Writer. A non-empty value is checked at construction by encoding it. A null or
 * empty value gives an identifier whose value and friendly name are both empty strings.
 */
using System;
using System.ComponentModel;
using System.Security.Cryptography;
using Rebex;
using Rebex.Security.Cryptography.Asn1;

public sealed class ObjectIdentifier
{
	internal ObjectIdentifier()
	{
	}

	public ObjectIdentifier(ObjectIdentifier oid)
	{
		if (oid == null)
		{
			throw new ArgumentNullException("oid");
		}
		this._value = oid._value;
		this._friendlyName = oid._friendlyName;
	}

	public ObjectIdentifier(string value)
		: this(value, null)
	{
	}

	/// <summary>
	/// Lets a string be used wherever an ObjectIdentifier is expected. Null throws here, whereas
	/// the constructor would turn it into an empty identifier.
	/// </summary>
	public static implicit operator ObjectIdentifier(string oid)
	{
		if (oid == null)
		{
			throw new ArgumentNullException("oid");
		}
		return new ObjectIdentifier(oid);
	}

	public static ObjectIdentifier FromDer(byte[] der)
	{
		return Asn1Codec.jaq(der).jqc;
	}

	/// <summary>
	/// Empty or null input returns before Validate runs, so an empty identifier is created without
	/// any check.
	/// </summary>
	internal ObjectIdentifier(string value, string friendlyName)
	{
		if (value == null || value.Length == 0)
		{
			this._value = "";
			this._friendlyName = "";
			return;
		}
		ObjectIdentifier.Validate(value);
		this.Initialize(value, friendlyName);
	}

	/// <summary>
	/// A non-empty friendlyName is kept as given. Otherwise the name comes from
	/// ResolveFriendlyName, with value itself used if that gives null.
	/// </summary>
	internal void Initialize(string value, string friendlyName)
	{
		this._value = value;
		if (friendlyName != null && friendlyName.Length > 0)
		{
			this._friendlyName = friendlyName;
			return;
		}
		this._friendlyName = ObjectIdentifier.ResolveFriendlyName(value);
		if (this._friendlyName == null)
		{
			this._friendlyName = value;
		}
	}

	public string Identifier
	{
		get
		{
			return this._value;
		}
	}

	public byte[] GetDerBytes()
	{
		return Asn1Writer.tsv(new Asn1Codec(this._value));
	}

	public byte[] GetContentBytes()
	{
		return Asn1Codec.jao(this._value);
	}

	/// <summary>
	/// With includeTag true this returns the full DER form from GetDerBytes; with false it returns
	/// only the content bytes from GetContentBytes.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	public byte[] GetEncodedBytes(bool includeTag)
	{
		if (includeTag)
		{
			return this.GetDerBytes();
		}
		return this.GetContentBytes();
	}

	/// <summary>
	/// The encoded bytes are thrown away, so the check is whatever that encoding call rejects.
	/// </summary>
	private static void Validate(string value)
	{
		Asn1Codec.jao(value);
	}

	public override string ToString()
	{
		return this._value;
	}

	private static string ResolveFriendlyName(string value)
	{
		return value;
	}

	private string _value;

	private string _friendlyName;
}
