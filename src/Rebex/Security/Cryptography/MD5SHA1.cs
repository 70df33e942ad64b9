namespace Rebex.Security.Cryptography
{
	/// <summary>
	/// Ensures that two hash codes are computed simultaneously during the Transform method call of a CryptoStream object.
	/// </summary>
	/// <seealso cref="T:System.IDisposable" />
	internal class MD5SHA1 : System.Security.Cryptography.HashAlgorithm
	{
		private System.Security.Cryptography.HashAlgorithm _md5;
		private System.Security.Cryptography.HashAlgorithm _sha1;

		/// <summary>Initializes a new instance of the <see cref="T:Rebex.Security.Cryptography.MD5SHA1" /> class.</summary>
		public MD5SHA1()
		{
			// 288 bits is the 36-byte result: 16 bytes of MD5 followed by 20 bytes of SHA-1.
			this.HashSizeValue = 288;
			this._md5 = HashingAlgorithm.CreateHash(HashingAlgorithmId.MD5, true);
			this._sha1 = HashingAlgorithm.CreateHash(HashingAlgorithmId.SHA1, false);
		}

		/// <summary>Creates an instance of the <see cref="T:Rebex.Security.Cryptography.MD5SHA1"></see> class.</summary>
		/// <returns>A <see cref="T:Rebex.Security.Cryptography.MD5SHA1"></see> class.</returns>
		public static MD5SHA1 Create() => new MD5SHA1();

		/// <summary>
		/// Initializes an instance of the <see cref="T:Rebex.Security.Cryptography.MD5SHA1"></see> class using MD5 and SHA1 hash algorithms.
		/// </summary>
		public override void Initialize()
		{
			this._md5.Initialize();
			this._sha1.Initialize();
		}

		/// <summary>Routes data written to the object into the MD5 and SHA1 hash algorithms for computing the hash.</summary>
		/// <param name="array">The input to compute the hash code for.</param>
		/// <param name="ibStart">The offset into the byte array from which to begin using data.</param>
		/// <param name="cbSize">The number of bytes in the byte array to use as data.</param>
		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			// The input is passed as its own output at the same offset, so the copy TransformBlock
			// makes leaves the caller's bytes unchanged.
			this._md5.TransformBlock(array, ibStart, cbSize, array, ibStart);
			this._sha1.TransformBlock(array, ibStart, cbSize, array, ibStart);
		}

		/// <summary>Gets the MD5 hash value of the current instance.</summary>
		public System.Security.Cryptography.HashAlgorithm MD5 => this._md5;

		/// <summary>Gets the SHA-1 value of the current instance.</summary>
		public System.Security.Cryptography.HashAlgorithm SHA1 => this._sha1;

		/// <summary>
		/// Finalizes the MD5 and SHA1 hash computations.
		/// </summary>
		/// <returns>The computed hash code. </returns>
		protected override byte[] HashFinal()
		{
			byte[] hash = new byte[36];
			// Finalizing with zero bytes adds no data. It must come before reading Hash, which is
			// only set once a final block has been processed.
			this._md5.TransformFinalBlock(hash, 0, 0);
			this._sha1.TransformFinalBlock(hash, 0, 0);
			// The layout is fixed: MD5 goes in bytes 0 to 15 and SHA-1 in bytes 16 to 35.
			System.Array.Copy(this._md5.Hash, 0, hash, 0, 16);
			System.Array.Copy(this._sha1.Hash, 0, hash, 16, 20);
			return hash;
		}

		/// <summary>Releases the unmanaged resources used by the <see cref="T:Rebex.Security.Cryptography.MD5SHA1"></see> class.</summary>
		/// <param name="disposing"><see langword="true"></see> to release all resources; <see langword="false"></see> to release only unmanaged resources.</param>
		protected override void Dispose(bool disposing)
		{
			if (!disposing)
				return;
			// The inner hash objects belong to this instance, so they are cleared together with
			// it.
			this._md5.Clear();
			this._sha1.Clear();
		}
	}
}
