/// <summary>
/// What kind of failure an HttpException reports.
/// </summary>
internal enum HttpErrorKind
{
	UnclassifiableError = 0,
	ConnectFailure = 1,
	NameResolutionFailure = 2,
	ConnectionClosed = 3,
	ProtocolError = 4,
	UnexpectedResponse = 5,
	OperationFailure = 6,
}
