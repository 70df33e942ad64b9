/// <summary>
/// An elliptic-curve key taken apart: the curve OID, the public point as raw uncompressed bytes
/// (0x04, X, Y) and, for a private key, the private scalar D (null otherwise).
/// </summary>
internal sealed record EcKeyBlob
{
	public string Curve { get; init; }
	public byte[] Q { get; init; }
	public byte[] D { get; init; }
}
