namespace Rebex.Security.Cryptography.Cng
{
	/// <summary>
	/// BCryptEncrypt or BCryptDecrypt.
	/// </summary>
	internal delegate uint CryptFunction(BCryptNative.BCryptHandle key, byte[] input, int inputSize, BCryptNative.SafeNativeHandle paddingInfo, byte[] iv, int ivSize, byte[] output, int outputSize, out int resultSize, uint flags);
}
