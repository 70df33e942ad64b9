/// <summary>
/// Certificate status type of the status_request extension (RFC 6066, 8).
/// </summary>
internal enum ExtensionCategory : byte
{
	Ocsp = 1,
}
