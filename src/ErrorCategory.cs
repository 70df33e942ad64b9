/// <summary>
/// Category of a network or TLS error.
/// </summary>
internal enum ErrorCategory
{
	None = 0,
	Unknown,
	Connection,
	ConnectionClosed,
	NameResolution,
	Operation,
	Protocol,
	Authentication,
	Timeout,
	RemoteAlert,
	LocalAlert,
	UnexpectedMessage,

	TimedOut = Timeout,
}
