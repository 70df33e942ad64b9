/// <summary>
/// Named curves for classic TLS (RFC 4492 5.1.1, RFC 7027, RFC 8422); the value is the wire value.
/// </summary>
public enum AlgorithmIds : ushort
{
	pfw = 23,
	pfx = 24,
	pfy = 25,
	pfz = 26,
	pga = 27,
	pgb = 28,
	pgc = 29,

	EcdhNistP256 = pfw,
	EcdhNistP384 = pfx,
	EcdhNistP521 = pfy,
	EcdhBrainpoolP256R1 = pfz,
	EcdhBrainpoolP384R1 = pga,
	EcdhBrainpoolP512R1 = pgb,
	BrainpoolP256r1 = pfz,
	BrainpoolP384r1 = pga,
	BrainpoolP512r1 = pgb,
	Curve25519 = pgc,
}

/// <summary>
/// Curve descriptor that TlsHelloWriter.GetCurveInfo gives for each named curve; nvd is none.
/// </summary>
public enum CurveDescriptor
{
	nvd = 0,
	nve = 1,
	nvf = 2,
	nvg = 3,
	nvh = 4,
	nvi = 5,
	nvj = 6,
	nvk = 7,
}
