using System;
using System.Collections.Generic;
using Rebex.Security.Cryptography;

/// <summary>
/// What a new certificate holds: subject, validity, signature hash and extensions.
/// </summary>
internal class CertificateBuilder
{
	private readonly List<CertificateExtension> _extensions = new List<CertificateExtension>();
	private string[] _subjectAlternativeNames;

	public DistinguishedName Subject { get; set; }

	/// <summary>
	/// Hash of the certificate signature; the default value picks one that suits the key.
	/// </summary>
	public HashingAlgorithmId SignatureHashAlgorithm { get; set; }

	public DateTime NotBefore { get; set; }

	public DateTime NotAfter { get; set; }

	/// <summary>
	/// Key usage; zero adds no key usage extension.
	/// </summary>
	public CertificateUsageFlags KeyUsage { get; set; }

	/// <summary>
	/// Serial number (positive, big-endian); null gives a random one.
	/// </summary>
	public byte[] SerialNumber { get; set; }

	internal string[] AlternativeNames { get { return _subjectAlternativeNames; } }

	internal IList<CertificateExtension> Extensions { get { return _extensions; } }

	/// <summary>
	/// DNS names or IP addresses for the subject alternative name extension.
	/// </summary>
	public void SubjectAlternativeNames(string[] names)
	{
		if (names == null)
			throw new ArgumentNullException("names");
		_subjectAlternativeNames = (string[])names.Clone();
	}

	/// <summary>
	/// Adds a subject key identifier extension.
	/// </summary>
	public void SubjectKeyIdentifier(byte[] keyIdentifier)
	{
		if (keyIdentifier == null)
			throw new ArgumentNullException("keyIdentifier");
		byte[] value = new Rebex.Security.Cryptography.Asn1.Asn1OctetString(keyIdentifier).GetEncoded();
		_extensions.Add(new CertificateExtension("2.5.29.14", false, value));
	}

	/// <summary>
	/// Adds an extended key usage extension with the purpose OIDs.
	/// </summary>
	public void ExtendedKeyUsage(string[] purposes)
	{
		if (purposes == null)
			throw new ArgumentNullException("purposes");
		_extensions.Add(CertificateExtension.CreateExtendedKeyUsage(false, purposes));
	}
}
