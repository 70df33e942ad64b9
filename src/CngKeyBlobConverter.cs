using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Cng;
using Rebex.Security.Cryptography.Pkcs;

internal class CngKeyBlobConverter : CngKeyConverter, ICertificateCodec, IPublicKeyCodec
{
	/// <summary>
	/// The complex name supplies the curve name, algorithm id and tag for every later call, so a
	/// null one is rejected here; the key size is stored without a check.
	/// </summary>
	public CngKeyBlobConverter(BCryptAsymmetricAlgorithmComplexName complexName, BCryptAsymmetricAlgorithmKeySize keySize)
	{
		if (complexName == null)
		{
			throw new ArgumentNullException("complexName");
		}
		this._keySize = keySize;
		this._complexName = complexName;
	}

	public AsymmetricPrivateKey ParseKeyBlob(byte[] keyBlob)
	{
		if (keyBlob == null)
		{
			throw new ArgumentNullException("keyBlob");
		}
		AsymmetricKeyAlgorithmId asymmetricKeyAlgorithmId = this._complexName.AsymmetricKeyAlgorithmId;
		AlgorithmIdentifier algorithmIdentifier;
		// Only ECDsa and ECDH ids pass; any other id throws before the curve name is looked up.
		if (asymmetricKeyAlgorithmId != AsymmetricKeyAlgorithmId.ECDsa && asymmetricKeyAlgorithmId != AsymmetricKeyAlgorithmId.ECDH)
		{
			throw new CryptographicException("Unexpected key type.");
		}
		algorithmIdentifier = Algorithms.GetEllipticKeyAlgorithmIdentifier(this._complexName.Name);
		// For this OID the blob is split into public and private parts and both are kept, because
		// the export side needs the public key again to rebuild the blob.
		if (algorithmIdentifier.Oid.Value == "1.3.101.110")
		{
			byte[] privateKey;
			byte[] publicKey;
			EcKeyBlobConverter.ParseEcPrivateKeyBlob(keyBlob, out publicKey, out privateKey);
			return new AsymmetricPrivateKey(algorithmIdentifier, privateKey, publicKey, new AsymmetricKeyAlgorithmId?(asymmetricKeyAlgorithmId));
		}
		// Other curves are reduced to the bare private scalar and normalized by curve name; the
		// public key is left null.
		byte[] array = EcKeyBlobConverter.ConvertPrivateBlobToStandardKey(keyBlob);
		array = CngKeyNameHelper.NormalizePrivateKey(array, this._complexName.Name);
		return new AsymmetricPrivateKey(algorithmIdentifier, array, null, new AsymmetricKeyAlgorithmId?(asymmetricKeyAlgorithmId));
	}

	public byte[] ExportPrivateKeyBlob(AsymmetricPrivateKey privateKeyInfo)
	{
		if (privateKeyInfo == null)
		{
			throw new ArgumentNullException("privateKeyInfo");
		}
		byte[] array = privateKeyInfo.GetPrivateKey();
		// The stored tag is switched to its private-key form, so one converter can produce both
		// public and private blobs.
		BCryptAsymmetricAlgorithmTag b = EcKeyBlobConverter.ToPrivateKeyTag(this._complexName.AlgorithmTag);
		int sizeInBytes = this._keySize.SizeInBytes;
		if (!(privateKeyInfo.KeyAlgorithm.Oid.Value == "1.3.101.110"))
		{
			return EcKeyBlobConverter.ConvertStandardPrivateKeyToPrivateKeyBlob(array, b, sizeInBytes);
		}
		byte[] array2 = privateKeyInfo.GetPublicKey();
		return EcKeyBlobConverter.ConvertX25519KeyPairToPrivateKeyBlob(array, array2, b, sizeInBytes);
	}

	public PublicKeyInfo ImportPublicKey(byte[] keyBlob)
	{
		if (keyBlob == null)
		{
			throw new ArgumentNullException("keyBlob");
		}
		AlgorithmIdentifier ellipticKeyAlgorithmIdentifier = Algorithms.GetEllipticKeyAlgorithmIdentifier(this._complexName.Name);
		// The flag tells the blob parser which public key layout to expect, chosen from the curve
		// name held by this converter.
		bool arg = ellipticKeyAlgorithmIdentifier.Oid.Value == "1.3.101.110";
		byte[] bytes = EcKeyBlobConverter.ConvertPublicKeyBlobToRaw(keyBlob, arg);
		return new PublicKeyInfo(ellipticKeyAlgorithmIdentifier, bytes);
	}

	public byte[] ExportPublicKeyBlob(PublicKeyInfo publicKeyInfo)
	{
		if (publicKeyInfo == null)
		{
			throw new ArgumentNullException("publicKeyInfo");
		}
		// Here the layout flag comes from the passed key's own algorithm and not from this
		// converter's curve name.
		bool flag = publicKeyInfo.KeyAlgorithm.Oid.Value == "1.3.101.110";
		BCryptAsymmetricAlgorithmTag algorithmTag = EcKeyBlobConverter.ToPublicKeyTag(this._complexName.AlgorithmTag);
		return EcKeyBlobConverter.ConvertRawPublicKeyToPublicKeyBlob(publicKeyInfo.GetKeyBytes(), algorithmTag, this._keySize.SizeInBytes, flag);
	}

	private readonly BCryptAsymmetricAlgorithmComplexName _complexName;

	[SensitiveData]
	private BCryptAsymmetricAlgorithmKeySize _keySize;
}

internal class HashComputer : IDisposable
{
	/// <summary>
	/// Each ComputeHash call creates and finishes its own hash object, so only the algorithm handle
	/// is kept between calls.
	/// </summary>
	public HashComputer(BCryptAlgorithmHandle hashAlgHandle)
	{
		if (hashAlgHandle == null)
		{
			throw new ArgumentNullException("hashAlgHandle");
		}
		this._hashAlgHandle = hashAlgHandle;
	}

	public void Dispose()
	{
	}

	public byte[] ComputeHash(byte[] inputData)
	{
		if (inputData == null)
		{
			throw new ArgumentNullException("inputData");
		}
		// Uses the object-length property, read with GetHashSize, to size the unmanaged memory CNG
		// needs for the hash object.
		int num = CngNativeHelpers.GetHashSize(BCryptNative.ObjectLengthProperty, (BCryptNative.AlgorithmHandle)this._hashAlgHandle);
		BCryptNative.SafeNativeHandle hashObject = new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(num));
		byte[] result;
		try
		{
			BCryptNative.HashObjectHandle hashHandle;
			uint errorCode = BCryptNative.BCryptCreateHash((BCryptNative.AlgorithmHandle)this._hashAlgHandle, out hashHandle, hashObject, num, null, 0, 0U);
			BCryptNative.ThrowOnError(errorCode);
			BCryptNative.HashObjectHandle ownedHashHandle = hashHandle;
			// The inner finally disposes the hash handle before the outer one frees the memory it
			// was created in, so that memory is still allocated while the handle is live.
			try
			{
				BCryptNative.ThrowOnError(BCryptNative.BCryptHashData(hashHandle, inputData, inputData.Length, 0U));
				byte[] array = new byte[4];
				int num2 = 0;
				// The digest length is read from the live hash as a 4-byte integer, so the output
				// buffer matches the algorithm, e.g. 32 bytes for SHA-256.
				BCryptNative.ThrowOnError(BCryptNative.BCryptGetProperty(hashHandle, "HashDigestLength", array, array.Length, ref num2, 0));
				int num3 = BitConverter.ToInt32(array, 0);
				byte[] array2 = new byte[num3];
				BCryptNative.ThrowOnError(BCryptNative.BCryptFinishHash(hashHandle, array2, num3, 0U));
				result = array2;
			}
			finally
			{
				if (ownedHashHandle != null)
				{
					((IDisposable)ownedHashHandle).Dispose();
				}
			}
		}
		finally
		{
			if (hashObject != null)
			{
				((IDisposable)hashObject).Dispose();
			}
		}
		return result;
	}

	private readonly BCryptAlgorithmHandle _hashAlgHandle;
}

internal static class CngNativeHelpers
{
	public static int BytesToBits(int bytes)
	{
		return bytes * 8;
	}

	/// <summary>
	/// Reads any 4-byte integer property, not only hash sizes; BitConverter uses machine byte
	/// order, the order CNG writes in.
	/// </summary>
	public static int GetHashSize(string propertyName, SafeHandle objHandle)
	{
		if (objHandle == null)
		{
			throw new ArgumentNullException("objHandle");
		}
		byte[] array = new byte[4];
		int num = 0;
		BCryptNative.ThrowOnError(BCryptNative.BCryptGetProperty(objHandle, propertyName, array, array.Length, ref num, 0));
		return BitConverter.ToInt32(array, 0);
	}

	public static BCryptNative.AuthTagLengthsInfo GetAuthTagLengths(BCryptAlgorithmHandle algHandle)
	{
		return CngNativeHelpers.GetProperty<BCryptNative.AuthTagLengthsInfo>("AuthTagLength", (BCryptNative.AlgorithmHandle)algHandle);
	}

	public static KeySizes[] GetLegalKeySizes(BCryptAlgorithmHandle algHandle)
	{
		// CNG reports one min/max/increment range, so the result always holds a single KeySizes
		// entry.
		BCryptNative.KeySizesInfo keySizesInfo = CngNativeHelpers.GetProperty<BCryptNative.KeySizesInfo>(BCryptNative.KeyLengthsProperty, (BCryptNative.AlgorithmHandle)algHandle);
		return new KeySizes[]
		{
			CngNativeHelpers.ToKeySizes(keySizesInfo)
		};
	}

	public static KeySizes ToKeySizes(BCryptNative.KeySizesInfo keySizesInfo)
	{
		return new KeySizes(keySizesInfo.MinLength, keySizesInfo.MaxLength, keySizesInfo.Increment);
	}

	/// <summary>
	/// Maps a digest length in bytes to a kind: 20 gives Sha1, 32 gives Sha256, 64 gives Sha512,
	/// and any other value, such as 48, throws.
	/// </summary>
	public static BCryptNative.HashAlgorithmKind HashSizeToHashAlgorithmEnum(int hashSize)
	{
		switch (hashSize)
		{
		case 20:
			return BCryptNative.HashAlgorithmKind.Sha1;
		default:
			if (hashSize != 64)
			{
				throw new ArgumentOutOfRangeException("hashSize");
			}
			return BCryptNative.HashAlgorithmKind.Sha512;
		case 32:
			return BCryptNative.HashAlgorithmKind.Sha256;
		}
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static int BitsToBytes(int bits)
	{
		// Rounds up to whole bytes, e.g. 521 bits gives 66 bytes.
		return (bits + 7) >> 3;
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining)]
	public static bool IsWithinRange(int value, int lowerBound, int upperBound)
	{
		return ShiftMaskHelper.IsInRange(value, lowerBound, upperBound);
	}

	/// <summary>
	/// Returns null only when the system is neither Windows nor CNG-capable; otherwise the caller
	/// gets the buffer and its length and must dispose the handle.
	/// </summary>
	public static Tuple<BCryptNative.SafeNativeHandle, int> AllocateKeyObjectMemoryIfNeeded(BCryptAlgorithmHandle algorithmHandle)
	{
		bool isWindowsSystem = ArgumentValidator.IsWindows;
		if (!isWindowsSystem && !ArgumentValidator.IsCngSupported)
		{
			return null;
		}
		int num = CngNativeHelpers.GetHashSize(BCryptNative.ObjectLengthProperty, (BCryptNative.AlgorithmHandle)algorithmHandle);
		return Tuple.Create<BCryptNative.SafeNativeHandle, int>(new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(num)), num);
	}

	private static T GetProperty<[DynamicallyAccessedMembers(DynamicallyAccessedMemberTypes.PublicConstructors | DynamicallyAccessedMemberTypes.NonPublicConstructors)] T>(string propertyName, SafeHandle algHandle)
	{
		if (algHandle == null)
		{
			throw new ArgumentNullException("algHandle");
		}
		if (algHandle.IsInvalid)
		{
			throw new ArgumentException("algHandle");
		}
		// The buffer is sized from the marshaled layout of T, so T must be a struct matching what
		// CNG writes for the property.
		int num = Marshal.SizeOf<T>();
		BCryptNative.SafeNativeHandle buffer = new BCryptNative.SafeNativeHandle(Marshal.AllocHGlobal(num));
		T result;
		try
		{
			int num2 = 0;
			BCryptNative.ThrowOnError(BCryptNative.BCryptGetPropertyToPointer(algHandle, propertyName, buffer.DangerousGetHandle(), num, ref num2, 0));
			// The value is copied out into a managed struct before the finally block frees the
			// native buffer.
			T t = Marshal.PtrToStructure<T>(buffer.DangerousGetHandle());
			result = t;
		}
		finally
		{
			if (buffer != null)
			{
				((IDisposable)buffer).Dispose();
			}
		}
		return result;
	}

	/// <summary>
	/// A single shared handle wrapping a null pointer, created once for the whole class.
	/// </summary>
	public static BCryptNative.SafeNativeHandle ZeroHandle = new BCryptNative.SafeNativeHandle(IntPtr.Zero);
}
