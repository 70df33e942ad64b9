/*
 * Adapts a CNG symmetric cipher, opened for one chaining mode, to the SymmetricAlgorithm API. The
 * constructor copies the block size and key sizes from the shared descriptor. Key and IV
 * generation draw random bytes through the descriptor. CreateEncryptor and CreateDecryptor both go
 * through CreateTransform, which checks the key size and builds a CngTransform over the
 * descriptor's algorithm handle.
 */
using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Cng
{
	/// <summary>
	/// A symmetric algorithm computed by CNG in the chaining mode of its descriptor. As in the GCM
	/// transform, encryptors are created with RecordState.Decrypt and decryptors with
	/// RecordState.Encrypt.
	/// </summary>
	internal abstract class BCryptSymmetricAlgorithmBase : SymmetricAlgorithm
	{
		private readonly BCryptSymmetricAlgorithmDescriptor _descriptor;

		/// <summary>
		/// The lookup returns null where CNG or this mode is unavailable; the other constructor
		/// turns that null into the exception.
		/// </summary>
		protected BCryptSymmetricAlgorithmBase(BCryptAlgorithmName name, string chainingMode)
			: this(BCryptSymmetricAlgorithmDescriptor.TryFindDescriptor(name, chainingMode))
		{
		}

		protected BCryptSymmetricAlgorithmBase(BCryptSymmetricAlgorithmDescriptor descriptor)
		{
			if (descriptor == null)
				throw new CryptographicException("The algorithm is not supported on this platform.");
			_descriptor = descriptor;
			// The descriptor counts the block in bytes while SymmetricAlgorithm counts bits, so a
			// 16-byte block gives 128, and that value is the only legal block size.
			BlockSizeValue = descriptor.BlockSize * 8;
			LegalBlockSizesValue = new[] { new KeySizes(BlockSizeValue, BlockSizeValue, 0) };
			LegalKeySizesValue = descriptor.LegalKeySizes;
			// The default key size is the top of the first legal range, so a 128–256 range gives
			// 256.
			KeySizeValue = LegalKeySizesValue[0].MaxSize;
		}

		public BCryptSymmetricAlgorithmDescriptor AlgorithmDescriptor => _descriptor;

		public override byte[] IV
		{
			get { return base.IV; }
			set
			{
				if (!IsValidIv(value))
					throw new CryptographicException("Specified initialization vector (IV) does not match the block size for this algorithm.");
				// The IV is copied so that later changes to the caller's array don't reach it;
				// null passes validation and is stored as null.
				IVValue = value == null ? null : (byte[])value.Clone();
			}
		}

		protected virtual bool IsValidIv(byte[] value)
		{
			return value == null || value.Length == _descriptor.BlockSize;
		}

		public override void GenerateIV()
		{
			IVValue = _descriptor.GenerateIV(_descriptor.BlockSize);
		}

		public override void GenerateKey()
		{
			// KeySizeValue is in bits, so 256 bits asks for 32 random bytes.
			KeyValue = _descriptor.GenerateRandomBytes(KeySizeValue / 8);
		}

		public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return CreateTransform(RecordState.Decrypt, rgbKey, rgbIV);
		}

		public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
		{
			return CreateTransform(RecordState.Encrypt, rgbKey, rgbIV);
		}

		internal virtual ICryptoTransform CreateTransform(RecordState transformMode, byte[] key, byte[] iv)
		{
			if (key == null)
				throw new ArgumentNullException(nameof(key));
			_descriptor.CheckKeySize(CngNativeHelpers.BytesToBits(key.Length));

			var parameters = new CngTransformParams(_descriptor.AlgorithmHandle, transformMode, key, key.Length, iv, _descriptor.BlockSize);
			// CreateEncryptor passes Decrypt, which maps to the encrypting transform type, and
			// CreateDecryptor passes Encrypt, which maps to the decrypting one, so each public
			// method still gets the transform its name promises.
			if (transformMode == RecordState.Decrypt)
				return new CngTransform<BCryptNative.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_EncryptALGO>(parameters);
			return new CngTransform<BCryptNative.BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_DecryptALGO>(parameters);
		}
	}
}
