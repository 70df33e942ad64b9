using System;
using System.Collections.Generic;
using Rebex.Security.Cryptography.Asn1;

/// <summary>
/// Represents a set of X.509 V3 certificate extensions.
/// </summary>
public class ExtensionSet : Asn1Collection<CertificateExtension>, IAsn1Node
{
	internal ExtensionSet()
		:base(Asn1Type.Sequence)
	{

	}

	/// <summary>
	/// Initializes a new instance of the <see cref="ExtensionSet"/> class from an array of bytes.
	/// </summary>
	/// <param name="value">An array of bytes containing the encoded extensions to initialize the instance with.</param>
	public ExtensionSet(byte[] value)
		:this()
	{
		Asn1Encoder.Decode(this, value);
	}

	/// <summary>
	/// Creates a node for the next extension.
	/// </summary>
	IAsn1Node IAsn1Node.CreateNode(Asn1Type type, bool isConstructed, int tag)
	{
		// Every child the decoder meets becomes an extension, whatever its type or tag, and is
		// appended in decode order.
		CertificateExtension node = new CertificateExtension();
		this.Items.Add(node);
		return node;
	}

	/// <summary>
	/// Gets an extension with the specified <paramref name="oid" />.
	/// </summary>
	/// <param name="oid">The extension OID.</param>
	/// <returns>An extension corresponding to the specified <paramref name="oid" />, or null
	/// if no such extension is present.</returns>
	/// <exception cref="ArgumentNullException"><paramref name="oid" /> is null.</exception>
	public CertificateExtension this[string oid]
	{
		get
		{
			if (oid == null)
				throw new ArgumentNullException(nameof(oid));

			// The lookup compares the parsed identifier's string form. The first match wins, so a
			// duplicate OID later in the set is never returned.
			ObjectIdentifier o = new ObjectIdentifier(oid);

			using (IEnumerator<CertificateExtension> enumerator = GetItemEnumerator())
			{
				while (enumerator.MoveNext())
				{
					CertificateExtension extension = enumerator.Current;
					if (extension.Oid == o.Identifier)
						return extension;
				}
			}

			return null;
		}
	}
}
