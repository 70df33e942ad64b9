/// <summary>
/// KeyUpdate request_update value (RFC 8446, 4.6.3).
/// </summary>
internal enum KeyUpdateRequest : byte
{
	UpdateNotRequested = 0,
	UpdateRequested = 1,
}
