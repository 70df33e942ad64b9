/// <summary>
/// Kind of a TLS 1.3 exception.
/// </summary>
internal enum Tls13ErrorKind
{
	General = 0,
	Syntax,
	Semantic,
	ReceiveChannelClosed,
	TlsDowngradeRequired,
}
