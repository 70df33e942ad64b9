/*
 * Classifies algorithm names by a case-insensitive prefix: "dsa", "rsa" or "dh". A null or empty
 * name matches none of them.
 */
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;

namespace Rebex.Security.Cryptography.Cng
{
    internal static class AlgorithmNamePredicates
    {
		public static bool IsDsa(string name)
		{
			return !string.IsNullOrEmpty(name) && name.StartsWith("dsa", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsRsa(string name)
		{
			return !string.IsNullOrEmpty(name) && name.StartsWith("rsa", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsDiffieHellman(string name)
		{
			// Any name starting with "dh" matches, so "DH-1024" and "dhKey" both return true.
			return !string.IsNullOrEmpty(name) && name.StartsWith("dh", StringComparison.OrdinalIgnoreCase);
		}
    }
}
