using System;

/// <summary>
/// Creates the AES-GCM record ciphers for the TLS 1.3 suites: the managed factory where the
/// platform offers AES-GCM, else the CNG one.
/// </summary>
internal static class AesGcmRecordCiphers
{
	private static ICipherFactory s_factory;

	private static ICipherFactory Factory
	{
		get
		{
			ICipherFactory factory = s_factory;
			if (factory == null)
			{
				factory = AesGcmCipherFactory.CreateIfSupported() ?? new Rebex.Security.Cryptography.Cng.AesGcmBCryptAlgorithm();
				s_factory = factory;
			}
			return factory;
		}
	}

	private static CipherParameters CreateParameters(int blockSize, int authTagSize)
	{
		CipherParameters parameters = new CipherParameters();
		parameters.ppu = blockSize;
		parameters.ppt = authTagSize;
		return parameters;
	}

	public static ISimpleEncryptor CreateEncryptor(byte[] key, int blockSize, int authTagSize)
	{
		return Factory.CreateSimpleEncryptor(key, CreateParameters(blockSize, authTagSize));
	}

	public static ISimpleDecryptor CreateDecryptor(byte[] key, int blockSize, int authTagSize)
	{
		return Factory.CreateSimpleDecryptor(key, CreateParameters(blockSize, authTagSize));
	}
}
