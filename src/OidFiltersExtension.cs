/*
 * Encodes a list of OID filters, each an OID with value bytes, as a handshake extension body.
 * ComputeDataLength and WriteData share GetFiltersLength, which sums one length byte, the OID, two
 * length bytes and the values for each filter. The filter segment may be empty but not null.
 */
using System;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal partial class OidFiltersExtension : HandshakeExtension, IEquatable<OidFiltersExtension>
{
	public OidFiltersExtension(ByteSegment<CertificateExtension2> filters, HandshakeType2 packetType)
		: base(ExtensionType.OidFilters, packetType)
	{
		if (filters.IsNull)
			throw new ArgumentNullException(nameof(filters));

		m_filters = filters;
	}

	public ByteSegment<CertificateExtension2> Filters => m_filters;

	public bool Equals(OidFiltersExtension other) => Filters.Equals(other.Filters);

	public override bool Equals(object obj)
	{
		if (obj is null)
			return false;

		return obj is OidFiltersExtension extension && Equals(extension);
	}

	public override int GetHashCode() => Filters.GetHashCode();

	/// <summary>
	/// The filters list (RFC 8446, 4.2.5) with its two-byte length: per filter the OID with a
	/// one-byte length and the values with a two-byte length.
	/// </summary>
	protected override ushort ComputeDataLength() => (ushort)(2 + GetFiltersLength());

	protected override void WriteData(PacketWriter writer)
	{
		// Example: one filter with a 3-byte OID and 5 value bytes gives 1 + 3 + 2 + 5 = 11, so 13
		// is written first and 11 second.
		int filtersLength = GetFiltersLength();
		writer.WriteUInt16((ushort)(2 + filtersLength));
		writer.WriteUInt16((ushort)filtersLength);
		foreach (CertificateExtension2 filter in Filters)
		{
			// The OID length is cut to one byte and the values length to two, matching the sizes
			// that GetFiltersLength counts.
			writer.WriteByte((byte)filter.Oid.Length);
			SegmentExtensions2.WriteSegment(writer, filter.Oid);
			writer.WriteUInt16((ushort)filter.Values.Length);
			SegmentExtensions2.WriteSegment(writer, filter.Values);
		}
	}

	private int GetFiltersLength()
	{
		int length = 0;
		foreach (CertificateExtension2 filter in Filters)
			length += 1 + filter.Oid.Length + 2 + filter.Values.Length;
		return length;
	}

	[SensitiveData]
	private readonly ByteSegment<CertificateExtension2> m_filters;
}
