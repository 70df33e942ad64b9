using System;

/// <summary>
/// A set of TLS versions, with the same bits as Rebex.Net.TlsVersion, and the named sets the
/// engines test for.
/// </summary>
[Flags]
public enum TlsVersionSet
{
	None = 0,
	Ssl30 = 1,
	Tls10 = 2,
	Tls11 = 4,
	Tls12 = 8,
	Tls13 = 16,
	Tls13Only = Tls13,
	Tls12AndTls13 = Tls12 | Tls13,
	Any = Ssl30 | Tls10 | Tls11 | Tls12 | Tls13,
}
