/*
 * Holds a user, domain and password as LPWStr fields with their lengths, laid out for native
 * calls; each length is the string's character count, or 0 when the string is null.
 */
using System.Runtime.InteropServices;

internal struct AuthIdentity
{
	[MarshalAs(UnmanagedType.LPWStr)]
	internal string User;
	internal int UserLength;
	[MarshalAs(UnmanagedType.LPWStr)]
	internal string Domain;
	internal int DomainLength;
	[MarshalAs(UnmanagedType.LPWStr)]
	internal string Password;
	internal int PasswordLength;
	internal int Flags;

	internal AuthIdentity(string user, string password, string domain)
	{
		User = user;
		UserLength = user != null ? user.Length : 0;
		Password = password;
		PasswordLength = password != null ? password.Length : 0;
		Domain = domain;
		DomainLength = domain != null ? domain.Length : 0;
		Flags = 2;
	}
}
