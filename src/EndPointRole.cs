/// <summary>
/// Side of the connection an endpoint plays.
/// </summary>
internal enum EndPointRole
{
	None = 0,
	Client = 1,
	Server = 2,

	Unknown = None,
}
