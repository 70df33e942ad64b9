using System;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// A content encryption algorithm (AES, Triple DES...) with its IV, computed by the platform's
	/// <see cref="SymmetricAlgorithm"/>; CBC with PKCS#7 padding.
	/// </summary>
	internal class SymmetricKeyAlgorithm : IDisposable
	{
		private readonly SymmetricAlgorithm _algorithm;

		public SymmetricKeyAlgorithm(SymmetricAlgorithm algorithm, byte[] iv)
		{
			if (algorithm == null)
				throw new ArgumentNullException(nameof(algorithm));
			_algorithm = algorithm;
			_algorithm.Mode = CipherMode.CBC;
			_algorithm.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
			if (iv != null)
				_algorithm.IV = iv;
		}

		public int KeySize => _algorithm.KeySize;

		public ICryptoTransform CreateDecryptor(byte[] key) => _algorithm.CreateDecryptor(key, _algorithm.IV);

		public ICryptoTransform CreateEncryptor(byte[] key) => _algorithm.CreateEncryptor(key, _algorithm.IV);

		public void Dispose() => _algorithm.Dispose();
	}
}
