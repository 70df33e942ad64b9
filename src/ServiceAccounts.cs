/*
 * Maps account names to service credentials and security identifiers. The three built-in accounts
 * are recognized by several spellings, compared case-insensitively, and handled before any lookup
 * by the operating system. Any other name is passed through NTAccount translation, or gets a
 * password from an optional callback. GetRequiredSid wraps LookupSecurityIdentifier and turns its
 * null result into an exception.
 */
using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using DasMulli.Win32.ServiceUtils;

[SupportedOSPlatform("windows")]
static class ServiceAccounts
{
	/// <summary>
	/// Each list also holds the library's own user name for that built-in account, so that string
	/// matches too.
	/// </summary>
	public static readonly string[] SystemAccountNames = new[] {
		"NT AUTHORITY\\SYSTEM",
		"SYSTEM",
		"LOCALSYSTEM",
		Win32ServiceCredentials.LocalSystem.UserName,
	};

	public static readonly string[] LocalServiceAccountNames = new[] {
		"NT AUTHORITY\\LOCAL SERVICE",
		Win32ServiceCredentials.LocalService.UserName,
	};

	public static readonly string[] NetworkServiceAccountNames = new[] {
		"NT AUTHORITY\\NETWORK SERVICE",
		Win32ServiceCredentials.NetworkService.UserName,
	};

	public static SecurityIdentifier GetRequiredSid(string UserNameOrSID)
	{
		var sid = LookupSecurityIdentifier(UserNameOrSID);
		if (sid == null)
			throw new System.Collections.Generic.KeyNotFoundException($"User '{UserNameOrSID}' was not found");

		return sid;
	}

	public static bool ContainsAccountName(string[] names, string user)
		=> names.Any(n => string.Equals(user, n, StringComparison.InvariantCultureIgnoreCase));

	public static Win32ServiceCredentials GetServiceCredentials(string UserName, Func<string> getPassword = null)
	{
		Win32ServiceCredentials credentials;

		if (ContainsAccountName(SystemAccountNames, UserName))
		{
			credentials = Win32ServiceCredentials.LocalSystem;
		}
		else if (ContainsAccountName(LocalServiceAccountNames, UserName))
		{
			credentials = Win32ServiceCredentials.LocalService;
		}
		else if (ContainsAccountName(NetworkServiceAccountNames, UserName))
		{
			credentials = Win32ServiceCredentials.NetworkService;
		}
		else
		{
			// The callback runs only for accounts outside the three built-in lists; with no
			// callback the password is null.
			var Password = getPassword != null ? getPassword() : null;

			credentials = new Win32ServiceCredentials(UserName, Password);
		}
		return credentials;
	}

	public static SecurityIdentifier LookupSecurityIdentifier(string UserNameOrSID)
	{
		if (string.IsNullOrWhiteSpace(UserNameOrSID))
			throw new ArgumentNullException("username");

		if (ContainsAccountName(SystemAccountNames, UserNameOrSID))
			return new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

		if (ContainsAccountName(LocalServiceAccountNames, UserNameOrSID))
			return new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);

		if (ContainsAccountName(NetworkServiceAccountNames, UserNameOrSID))
			return new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

		var ntAccount = new NTAccount(UserNameOrSID);
		try
		{
			return (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
		}
		catch (System.SystemException)
		{
			return null;
		}
	}
}
