using System;

using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Represents an X.509 V3 certificate extension.
/// </summary>
public class CertificateExtension : IAsn1Node
{
	private Asn1Codec _extnID;
	private Asn1Boolean _critical;

	private Asn1OctetString _extnValue;

	private byte[] _night;

	/// <summary>
	/// Initializes a new instance of the <see cref="CertificateExtension"/> class with specified <paramref name="oid"/>
	/// and <paramref name="value"/>.
	/// </summary>
	/// <param name="oid">The extension OID.</param>
	/// <param name="isCritical">A value that specifies whether the extension value is critical for X.509 certificate parsing or not.</param>
	/// <param name="value">Contents of the extension.</param>
	public CertificateExtension(string oid, bool isCritical, byte[] value)
		: this(new ObjectIdentifier(oid), isCritical, value)
	{
	}

	internal CertificateExtension(ObjectIdentifier oid, bool isCritical, byte[] value)
	{
		_extnID = new Asn1Codec(oid);
		// A false critical flag is left unset. Save then omits it and Critical reads the missing
		// flag as false.
		if (isCritical)
			_critical = new Asn1Boolean(isCritical);
		_extnValue = new Asn1OctetString(value);
	}

	internal CertificateExtension()
	{
	}

	/// <summary>
	/// Creates an extended key usage extension.
	/// </summary>
	/// <param name="critical">A value that specifies whether the extension is critical.</param>
	/// <param name="purposes">The OIDs of the permitted purposes.</param>
	/// <returns>The newly created <see cref="CertificateExtension" />.</returns>
	public static CertificateExtension CreateExtendedKeyUsage(bool critical, params string[] purposes)
	{
		ExtensionList list = new ExtensionList();
		foreach (string purpose in purposes)
		{
			Asn1Codec node = new Asn1Codec(purpose);
			list.Add(node);
		}

		// Each purpose is encoded as an OID in a sequence. An empty purposes array yields an empty
		// sequence.
		return new CertificateExtension(new ObjectIdentifier("2.5.29.37"), critical, Asn1Writer.Encode(list));
	}

	/// <summary>
	/// Creates a key usage extension.
	/// </summary>
	/// <param name="keyUsage">The <see cref="CertificateUsageFlags" /> to use as arguments for the extension.</param>
	/// <returns>The newly created <see cref="CertificateExtension" />.</returns>
	public static CertificateExtension CreateKeyUsage(CertificateUsageFlags keyUsage)
	{
		// Key usage is always marked critical, whatever flags are passed.
		return new CertificateExtension(
			new ObjectIdentifier("2.5.29.15"),
			true,
			GetKeyUsageBits(keyUsage).GetEncoded());
	}

	void IAsn1Node.GrowNode(byte[] buffer, int lenHeaderLength, int contentLength)
	{
	}

	/// <summary>Gets the extension identifier represented by an object identifier.</summary>
	/// <returns>The extension identifier, represented by an object identifier.</returns>
	public string Oid
	{
		get { return _extnID.ObjectIdentifier.Identifier; }
	}

	/// <summary>Gets a value that indicates whether the extension is critical.</summary>
	/// <returns>
	/// true if the extension is critical; otherwise, false.
	/// </returns>
	public bool Critical
	{
		get
		{
			if (_critical == null)
				return false;

			return _critical.GetValue();
		}
	}

	/// <summary>
	/// Gets an extension value.
	/// </summary>
	/// <returns>
	/// The contents of the extension.
	/// </returns>
	public byte[] EncodedValue
	{
		get
		{
			// The value is copied only on first access. Every later call returns that same cached
			// array, so changes to it are seen by later callers.
			byte[] actualValue = _night;

			if (actualValue == null)
				this._night = (byte[])this._extnValue.RawValue.Clone();

			return _night;
		}
	}

	void IAsn1Node.Begin(Asn1Type expected, bool constructed, int tag)
	{
		Asn1Encoder.CheckType(Asn1Type.Sequence, expected, constructed);
	}

	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		// The tag is taken as the child's position: identifier first, then either the optional
		// critical flag or the value, then the value.
		switch (tag)
		{
			case 0:
				this._extnID = new Asn1Codec();
				return this._extnID;
			case 1:
				if (type == Asn1Type.Boolean)
				{
					this._critical = new Asn1Boolean();
					return this._critical;
				}
				else
				{
					this._extnValue = new Asn1OctetString();
					return this._extnValue;
				}
			case 2:
				// If the value was already read at position 1, a third child is not consumed.
				if (this._extnValue != null)
					return null;

				this._extnValue = new Asn1OctetString();
				return this._extnValue;
			default:
				return null;
		}
	}

	void IAsn1Node.Finish()
	{
	}

	void IAsn1Node.Save(Asn1Writer writer)
	{
		if (_critical != null)
			writer.WriteNodes(new IAsn1Node[] { this._extnID, this._critical, _extnValue });
		else
			writer.WriteNodes(new IAsn1Node[] { this._extnID, this._extnValue });
	}

	private static SignatureValue GetKeyUsageBits(CertificateUsageFlags keyUsage)
	{
		// Only the low 16 bits of the flags are encoded.
		int keyUsageValue = ((int)keyUsage & 0xffff);

		// usedBits ends as the position of the last set flag in this check order. For example,
		// only 0x80 gives usedBits 1, so one byte 0x80 with 7 unused bits.
		int usedBits = 0;
		if (((int)keyUsage & 0x80) != 0)
			usedBits = 1;
		if ((keyUsage & CertificateUsageFlags.NonRepudiation) != 0)
			usedBits = 2;
		if ((keyUsage & CertificateUsageFlags.KeyEncipherment) != 0)
			usedBits = 3;
		if ((keyUsage & CertificateUsageFlags.DataEncipherment) != 0)
			usedBits = 4;
		if ((keyUsage & CertificateUsageFlags.KeyAgreement) != 0)
			usedBits = 5;
		if ((keyUsage & CertificateUsageFlags.KeyCertSign) != 0)
			usedBits = 6;
		if ((keyUsage & CertificateUsageFlags.CrlSign) != 0)
			usedBits = 7;
		if ((keyUsage & CertificateUsageFlags.EncipherOnly) != 0)
			usedBits = 8;
		if ((keyUsage & CertificateUsageFlags.DecipherOnly) != 0)
			usedBits = 9;

		// Up to eight bits fit in one byte. DecipherOnly needs a second byte, written low byte
		// first with 16 - 9 = 7 unused bits.
		if (usedBits <= 8)
		{
			return new SignatureValue(new byte[] { (byte)keyUsageValue }, 8 - usedBits);
		}
		else
		{
			return new SignatureValue(new byte[] { (byte)(keyUsageValue & 255), (byte)(keyUsageValue >> 8 & 255) }, 16 - usedBits);
		}
	}
}
