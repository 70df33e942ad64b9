/// <summary>
/// TLS named group (RFC 8446, 4.2.7; RFC 8734 for the brainpool groups).
/// </summary>
internal enum NamedGroup2 : ushort
{
	None = 0,
	secp256r1 = 0x0017,
	secp384r1 = 0x0018,
	secp521r1 = 0x0019,
	x25519 = 0x001D,
	x448 = 0x001E,
	brainpoolP256r1tls13 = 0x001F,
	brainpoolP384r1tls13 = 0x0020,
	brainpoolP512r1tls13 = 0x0021,
	ffdhe2048 = 0x0100,
	ffdhe3072 = 0x0101,
	ffdhe4096 = 0x0102,
	ffdhe6144 = 0x0103,
	ffdhe8192 = 0x0104,

	// hybrid (post-quantum) groups have code points with one of these bits set
	HybridMask = 0xF000,

	Undefined = None,
	Secp256r1 = secp256r1,
	Secp384r1 = secp384r1,
	Secp521r1 = secp521r1,
	X25519 = x25519,
	X448 = x448,
	brainpoolP256r1 = brainpoolP256r1tls13,
	brainpoolP384r1 = brainpoolP384r1tls13,
	brainpoolP512r1 = brainpoolP512r1tls13,
	BrainpoolP256r1Tls13 = brainpoolP256r1tls13,
	BrainpoolP384r1Tls13 = brainpoolP384r1tls13,
	BrainpoolP512r1Tls13 = brainpoolP512r1tls13,
	Ffdhe2048 = ffdhe2048,
	Ffdhe3072 = ffdhe3072,
	Ffdhe4096 = ffdhe4096,
	Ffdhe6144 = ffdhe6144,
	Ffdhe8192 = ffdhe8192,
}
