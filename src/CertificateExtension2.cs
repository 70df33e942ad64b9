/*
 * Pairs an extension OID with its value bytes as an immutable value type. The constructor rejects
 * null arrays and sets HasValue, so a default instance has HasValue false and empty segments.
 */
using System;

internal struct CertificateExtension2 : IEquatable<CertificateExtension2>
{
	public CertificateExtension2(ByteSegment<byte> certificateExtensionOid, ByteSegment<byte> certificateExtensionValues)
	{
		if (certificateExtensionOid == (byte[])null)
			throw new ArgumentNullException(nameof(certificateExtensionOid));

		if (certificateExtensionValues == (byte[])null)
			throw new ArgumentNullException(nameof(certificateExtensionValues));

		m_oid = certificateExtensionOid;
		m_values = certificateExtensionValues;
		m_hasValue = true;
	}

	public bool HasValue => m_hasValue;

	public ByteSegment<byte> Oid => m_oid;

	public ByteSegment<byte> Values => m_values;

	public bool Equals(CertificateExtension2 other) => Oid.Equals(other.Oid) && Values.Equals(other.Values);

	public override bool Equals(object obj)
	{
		if (obj is null)
			return false;

		return obj is CertificateExtension2 extension && Equals(extension);
	}

	/// <summary>
	/// Scaling the OID hash by 397 before the XOR means that swapping the OID and value bytes
	/// generally changes the hash.
	/// </summary>
	public override int GetHashCode() => Oid.GetHashCode() * 397 ^ Values.GetHashCode();

	[SensitiveData]
	private readonly bool m_hasValue;
	[SensitiveData]
	private readonly ByteSegment<byte> m_oid;
	[SensitiveData]
	private readonly ByteSegment<byte> m_values;
}
