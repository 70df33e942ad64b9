/*
 * Splits a path such as HKLM\Software\Foo at its first slash or backslash, opens the remainder
 * under that hive and returns each direct child key, already opened.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.Versioning;

using Microsoft.Win32;

[SupportedOSPlatform("windows")]
static class RegistryKeyResolver
{
	public static IList<RegistryKey> OpenMatchingSubKeys(string subKeyPath)
	{
		var i = subKeyPath.IndexOfAny(new[] { '/', '\\' });
		if (i == -1)
			throw new FormatException();

		var hkeyTitle = subKeyPath.Substring(0, i);
		var hkey = getHKey(hkeyTitle);

		var rest = subKeyPath.Substring(i + 1);

		using var r = hkey.OpenSubKey(rest);
		// Returns null when the path does not exist; the caller must dispose the returned child
		// keys.
		return r?.GetSubKeyNames().Select(r.OpenSubKey).ToArray();
	}

	static RegistryKey getHKey(string Key) => Key.ToUpperInvariant() switch {
		"HKLM" => Registry.LocalMachine,
		_ => throw new NotSupportedException()
	};
}
