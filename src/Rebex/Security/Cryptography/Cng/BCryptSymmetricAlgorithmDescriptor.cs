using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Rebex.Security.Cryptography.Cng
{
	/// <summary>
	/// An opened CNG symmetric algorithm in one chaining mode ("ChainingModeCBC", "ChainingModeGCM"...):
	/// its handle, block size and legal key sizes. Descriptors are opened once per name and mode.
	/// </summary>
	internal sealed class BCryptSymmetricAlgorithmDescriptor
	{
		private static readonly ConcurrentDictionary<string, BCryptSymmetricAlgorithmDescriptor> _descriptors =
			new ConcurrentDictionary<string, BCryptSymmetricAlgorithmDescriptor>();

		private readonly KeySizes[] _legalKeySizes;

		private BCryptSymmetricAlgorithmDescriptor(BCryptAlgorithmName name, string chainingMode)
		{
			Name = name;
			ChainingMode = chainingMode;
			AlgorithmHandle = new BCryptAlgorithmHandle(name);
			byte[] mode = Encoding.Unicode.GetBytes(chainingMode + "\0");
			BCryptNative.Check(BCryptNative.BCryptSetProperty((BCryptNative.AlgorithmHandle)AlgorithmHandle, "ChainingMode", mode, mode.Length, 0));
			BlockSize = CngNativeHelpers.GetHashSize("BlockLength", (BCryptNative.AlgorithmHandle)AlgorithmHandle);
			_legalKeySizes = CngNativeHelpers.GetLegalKeySizes(AlgorithmHandle);
		}

		public BCryptAlgorithmName Name { get; }

		public string ChainingMode { get; }

		public BCryptAlgorithmHandle AlgorithmHandle { get; }

		/// <summary>
		/// Block size in bytes.
		/// </summary>
		public int BlockSize { get; }

		public KeySizes[] LegalKeySizes => (KeySizes[])_legalKeySizes.Clone();

		/// <summary>
		/// The descriptor, or null where CNG or the algorithm in that mode is not available.
		/// </summary>
		public static BCryptSymmetricAlgorithmDescriptor TryFindDescriptor(BCryptAlgorithmName name, string chainingMode)
		{
			if (!CryptoSettings.IsBCryptSupported)
				return null;
			string key = name.FullAlgorithmName + "/" + chainingMode;
			if (_descriptors.TryGetValue(key, out var descriptor))
				return descriptor;
			try
			{
				descriptor = new BCryptSymmetricAlgorithmDescriptor(name, chainingMode);
			}
			catch (CryptographicException)
			{
				return null;
			}
			return _descriptors.GetOrAdd(key, descriptor);
		}

		/// <summary>
		/// Throws when the key size (bits) is not one the algorithm accepts.
		/// </summary>
		public void CheckKeySize(int keySizeInBits)
		{
			foreach (KeySizes sizes in _legalKeySizes)
			{
				if (keySizeInBits < sizes.MinSize || keySizeInBits > sizes.MaxSize)
					continue;
				if (sizes.SkipSize == 0 ? keySizeInBits == sizes.MinSize : (keySizeInBits - sizes.MinSize) % sizes.SkipSize == 0)
					return;
			}
			throw new CryptographicException("Specified key is not a valid size for this algorithm.");
		}

		public byte[] GenerateIV(int size) => GenerateRandomBytes(size);

		public byte[] GenerateRandomBytes(int size) => RandomNumberGenerator.GetBytes(size);
	}
}
