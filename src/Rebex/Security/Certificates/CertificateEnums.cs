using System;

namespace Rebex.Security.Certificates
{
	/// <summary>
	/// Certificate store location.
	/// </summary>
	public enum CertificateStoreLocation
	{
		None = 0,
		CurrentUser = 1,
		LocalMachine = 2,
		CurrentService = 4,
	}

	/// <summary>
	/// Hash algorithm of a certificate signature.
	/// </summary>
	public enum SignatureHashAlgorithm
	{
		Unsupported = 0,
		MD4 = 1,
		MD5 = 2,
		SHA1 = 3,
		SHA224 = 4,
		SHA256 = 5,
		SHA384 = 6,
		SHA512 = 7,
		MD5SHA1 = 8,
	}

	/// <summary>
	/// Public key algorithm of a certificate.
	/// </summary>
	public enum KeyAlgorithm
	{
		Unsupported = 0,
		RSA = 1,
		DSA = 2,
		ECDsa = 3,
		ED25519 = 4,
	}

	/// <summary>
	/// Problems found by certificate chain validation.
	/// </summary>
	[Flags]
	public enum ValidationStatus : long
	{
		TimeNotValid = 0x1,
		Revoked = 0x4,
		SignatureNotValid = 0x8,
		WrongUsage = 0x10,
		RootNotTrusted = 0x20,
		UnknownRev = 0x40,
		CnNotMatch = 0x100,
		Malformed = 0x10000,
		IncompleteChain = 0x100000,
		OfflineRev = 0x1000000,
		UnsupportedSignatureAlgorithm = 0x2000000,
		UnknownError = 0x80000000,
	}
}
