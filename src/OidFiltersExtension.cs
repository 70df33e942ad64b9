using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal partial class OidFiltersExtension : HandshakeExtension, IEquatable<OidFiltersExtension>
{
	public OidFiltersExtension(ByteSegment<CertificateExtension2> filters, HandshakeType2 packetType)
		: base(ExtensionType.OidFilters, packetType)
	{
		// A null filter array is refused, while an empty set of filters is allowed.
		if (filters.IsNull)
			throw new ArgumentNullException(nameof(filters));

		m_filters = filters;
	}

	public ByteSegment<CertificateExtension2> Filters => m_filters;

	/// <summary>
	/// Equality depends only on the filter entries; the packet context is not compared.
	/// </summary>
	public bool Equals(OidFiltersExtension other) => Filters.Equals(other.Filters);

	public override bool Equals(object obj)
	{
		if (obj is null)
			return false;

		return obj is OidFiltersExtension extension && Equals(extension);
	}

	public override int GetHashCode() => Filters.GetHashCode();

	[SensitiveData]
	private readonly ByteSegment<CertificateExtension2> m_filters;
}
