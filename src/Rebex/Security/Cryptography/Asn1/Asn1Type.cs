namespace Rebex.Security.Cryptography.Asn1
{
	/// <summary>
	/// ASN.1 element type: the universal tag number, or <see cref="Tagged"/> for an element of the
	/// context-specific (or application/private) class.
	/// </summary>
	public enum Asn1Type
	{
		Boolean = 1,
		Integer = 2,
		BitString = 3,
		OctetString = 4,
		Null = 5,
		Oid = 6,
		Enumerated = 10,
		Utf8String = 12,
		Sequence = 16,
		Set = 17,
		NumericString = 18,
		PrintableString = 19,
		T61String = 20,
		IA5String = 22,
		UtcTime = 23,
		GeneralizedTime = 24,
		VisibleString = 26,
		UniversalString = 28,
		BmpString = 30,
		Tagged = 256,
	}
}
