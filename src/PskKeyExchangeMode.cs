/// <summary>
/// PSK key exchange mode (RFC 8446, 4.2.9).
/// </summary>
internal enum PskKeyExchangeMode : byte
{
	psk_ke = 0,
	psk_dhe_ke = 1,
}
