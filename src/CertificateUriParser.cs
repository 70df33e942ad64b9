/*
 * Splits a certificate-store path such as "CurrentUser/Personal/thumbprint" into store location,
 * store name and thumbprint. ParseCertificateUri does the split and hands the first two parts to
 * ParseStoreLocation and NormalizeStoreName, which both rely on case-insensitive alias tables
 * built once in the static constructor. Missing or unknown parts come back as None or null instead
 * of raising errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using Rebex.Security.Certificates;

internal static class CertificateUriParser
{
	private static readonly char[] separators;

	private static readonly Dictionary<string, CertificateStoreLocation> storeLocations;

	private static readonly Dictionary<string, string> storeNames;

	/// <summary>
	/// An empty string gives (None, null, null). The split keeps at most three parts, so separators
	/// after the second one stay in the thumbprint: "User/My/ab/cd" gives (CurrentUser, "My",
	/// "ab/cd"). Empty segments are dropped and each part is trimmed, so "/ User //My" gives
	/// (CurrentUser, "My", null).
	/// </summary>
	public static (CertificateStoreLocation storeLocation, string storeName, string thumbprint) ParseCertificateUri(string uri)
	{
		if (uri.Length < 1)
		{
			return (storeLocation: CertificateStoreLocation.None, storeName: null, thumbprint: null);
		}
		string[] array = uri.Split(separators, 3, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
		return (storeLocation: (array.Length < 1) ? CertificateStoreLocation.None : ParseStoreLocation(array[0]), storeName: (array.Length < 2) ? null : NormalizeStoreName(array[1]), thumbprint: (array.Length < 3) ? null : array[2]);
	}

	/// <summary>
	/// The alias table is tried first, then Enum.TryParse ignoring case, so an enum name missing
	/// from the table still resolves; Enum.TryParse also accepts numeric text. Anything else maps
	/// to None.
	/// </summary>
	public static CertificateStoreLocation ParseStoreLocation(string location)
	{
		if (!storeLocations.TryGetValue(location, out var value))
		{
			if (!Enum.TryParse<CertificateStoreLocation>(location, ignoreCase: true, out value))
			{
				return CertificateStoreLocation.None;
			}
			return value;
		}
		return value;
	}

	/// <summary>
	/// Spaces are removed only for the lookup, so "Trusted Root Certification Authorities" becomes
	/// "Root"; an unknown name is returned unchanged, spaces included.
	/// </summary>
	public static string NormalizeStoreName(string storeName)
	{
		if (!storeNames.TryGetValue(storeName.Replace(" ", ""), out var value))
		{
			return storeName;
		}
		return value;
	}

	/// <summary>
	/// ExceptionDispatchInfo rethrows the same exception object with its original stack trace kept.
	/// </summary>
	public static void RethrowPreserved(Exception exception)
	{
		ExceptionDispatchInfo.Capture(exception).Throw();
		throw new Exception(exception.Message, exception);
	}

	static CertificateUriParser()
	{
		// On Unix both characters are '/', on Windows they are '\' and '/', so either slash
		// separates parts there.
		separators = new char[2]
		{
			Path.DirectorySeparatorChar,
			Path.AltDirectorySeparatorChar
		};
		storeLocations = new Dictionary<string, CertificateStoreLocation>(StringComparer.OrdinalIgnoreCase)
		{
			{
				"LocalMachine",
				CertificateStoreLocation.LocalMachine
			},
			{
				"Local_Machine",
				CertificateStoreLocation.LocalMachine
			},
			{
				"Machine",
				CertificateStoreLocation.LocalMachine
			},
			{
				"LocalComputer",
				CertificateStoreLocation.LocalMachine
			},
			{
				"Local_Computer",
				CertificateStoreLocation.LocalMachine
			},
			{
				"Computer",
				CertificateStoreLocation.LocalMachine
			},
			{
				"CurrentUser",
				CertificateStoreLocation.CurrentUser
			},
			{
				"Current_User",
				CertificateStoreLocation.CurrentUser
			},
			{
				"User",
				CertificateStoreLocation.CurrentUser
			},
			{
				"CurrentService",
				CertificateStoreLocation.CurrentService
			},
			{
				"Current_Service",
				CertificateStoreLocation.CurrentService
			},
			{
				"Service",
				CertificateStoreLocation.CurrentService
			}
		};
		storeNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "My", "My" },
			{ "Personal", "My" },
			{ "Root", "Root" },
			{ "TrustedRootCertificationAuthorities", "Root" },
			{ "CA", "CA" },
			{ "CertificateAuthority", "CA" },
			{ "IntermediateCertificationAuthorities", "CA" },
			{ "TrustedPublisher", "TrustedPublisher" },
			{ "TrustedPublishers", "TrustedPublisher" },
			{ "Disallowed", "Disallowed" },
			{ "UntrustedCertificates", "Disallowed" },
			{ "RevokedCertificates", "Disallowed" },
			{ "TrustedPeople", "TrustedPeople" },
			{ "AddressBook", "AddressBook" },
			{ "OtherPeople", "AddressBook" },
			{ "AuthRoot", "AuthRoot" },
			{ "ThirdPartyRootCertificationAuthorities", "AuthRoot" },
			{ "Third-PartyRootCertificationAuthorities", "AuthRoot" },
			{ "WebHosting", "WebHosting" }
		};
	}
}
