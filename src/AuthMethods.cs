using System;

/// <summary>
/// HTTP authentication schemes (WWW-Authenticate), as a set.
/// </summary>
[Flags]
internal enum AuthMethods
{
	None = 0,
	Basic = 1,
	Digest = 2,
	Ntlm = 4,
	Negotiate = 8,
	Kerberos = 16,
}
