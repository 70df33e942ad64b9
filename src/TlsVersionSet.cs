/// <summary>
/// Whether a TLS server asks the client for a certificate (ConnectionTarget.Versions): None asks for
/// none; Tls12AndTls13, also named Any, asks and lets a client send none, leaving the choice to the
/// certificate validator and the caller; Tls13Only asks and refuses a client that sends none.
/// </summary>
public enum TlsVersionSet
{
	None = 0,
	Tls12AndTls13 = 1,
	Any = Tls12AndTls13,
	Tls13Only = 2,
}
