namespace Rebex.Security.Cryptography.Cng
{
	/// <summary>
	/// Key blob tags. The generic public/private values are the CNG blob magic numbers
	/// (BCRYPT_ECDSA/ECDH_PUBLIC/PRIVATE_GENERIC_MAGIC) written as the blob's first Int32.
	/// </summary>
	internal enum BCryptAsymmetricAlgorithmTag
	{
		None = 0,
		GenericDsaTag = 1,
		GenericECDHTag = 2,
		DsaTag = 3,
		DiffieHellmanTag = 4,
		GenericPublicDSATag = 0x50444345,
		GenericPrivateDSATag = 0x56444345,
		GenericPublicECDHTag = 0x504B4345,
		GenericPrivateECDHTag = 0x564B4345,
	}

	/// <summary>
	/// What a CNG asymmetric algorithm can do.
	/// </summary>
	[System.Flags]
	internal enum BCryptAlgorithmCapability
	{
		None = 0,
		DigitalSignature = 1,
		DeriveKey = 2,
		EncryptDecrypt = 4,
	}
}
