/*
 * Declares the bcrypt.dll entry points and the SafeHandle wrappers that close providers and
 * destroy keys, hashes and secrets, or free unmanaged memory, when disposed. Every call returns an
 * NTSTATUS, and Check turns any nonzero value into a CryptographicException. The sequential
 * structures mirror native layouts, so their field order and types must not change. A key handle
 * can hold a reference on the memory block it was created in (SetKeyObject), which keeps that
 * memory alive until the key itself is destroyed.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Windows CNG (bcrypt.dll) declarations: handles, structures and functions. Windows only; the
/// code paths that use them check for CNG first.
/// </summary>
internal static class BCryptNative
{
	/// <summary>
	/// Property names for BCryptGetProperty: ObjectLength gives the byte size of the object buffer
	/// to allocate before creating a hash or key, and KeyLengths fills a KeySizesInfo.
	/// </summary>
	public const string ObjectLengthProperty = "ObjectLength";
	public const string KeyLengthsProperty = "KeyLengths";

	/// <summary>
	/// Transform directions of <see cref="CipherModeInfo"/>.
	/// </summary>
	public const int EncryptMode = 0;
	/// <summary>
	/// Used as the Mode of a CipherModeInfo.
	/// </summary>
	public const int DecryptMode = 1;

	/// <summary>
	/// Unmanaged memory from Marshal.AllocHGlobal (or StringToHGlobalUni), freed with the handle.
	/// </summary>
	public sealed class SafeNativeHandle : SafeHandle
	{
		/// <summary>
		/// Starts with no memory, so IsInvalid is true and ReleaseHandle is not called until a
		/// pointer is set.
		/// </summary>
		public SafeNativeHandle()
			: base(IntPtr.Zero, true)
		{
		}

		/// <summary>
		/// Takes ownership: from here on, disposing the handle frees the memory, so the caller must
		/// not free it again.
		/// </summary>
		public SafeNativeHandle(IntPtr memory)
			: base(IntPtr.Zero, true)
		{
			SetHandle(memory);
		}

		/// <summary>
		/// A zero pointer counts as invalid, so FreeHGlobal is never called with it.
		/// </summary>
		public override bool IsInvalid => handle == IntPtr.Zero;

		protected override bool ReleaseHandle()
		{
			Marshal.FreeHGlobal(handle);
			return true;
		}
	}

	/// <summary>
	/// BCRYPT_ALG_HANDLE.
	/// </summary>
	public sealed class AlgorithmHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		/// <summary>
		/// The interop marshaller needs a parameterless constructor to create the handle for out
		/// parameters such as that of BCryptOpenAlgorithmProvider.
		/// </summary>
		public AlgorithmHandle()
			: base(true)
		{
		}

		/// <summary>
		/// A nonzero status makes the release report failure.
		/// </summary>
		protected override bool ReleaseHandle() => BCryptCloseAlgorithmProvider(handle, 0) == 0;
	}

	/// <summary>
	/// BCRYPT_KEY_HANDLE; the key object memory given to SetKeyObject lives as long as the key.
	/// </summary>
	public sealed class BCryptHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		/// <summary>
		/// Memory block the native key object lives in; held here so it cannot be freed while the
		/// key exists.
		/// </summary>
		private SafeNativeHandle _keyObject;

		public BCryptHandle()
			: base(true)
		{
		}

		public void SetKeyObject(SafeNativeHandle keyObject)
		{
			bool added = false;
			// The added reference keeps the memory alive even if the SafeNativeHandle is disposed
			// first; ReleaseHandle gives it back.
			keyObject.DangerousAddRef(ref added);
			_keyObject = keyObject;
		}

		protected override bool ReleaseHandle()
		{
			// The key is destroyed before its memory reference is dropped, because CNG uses that
			// memory until BCryptDestroyKey returns; reversing the two steps could free it under a
			// live key.
			bool result = BCryptDestroyKey(handle) == 0;
			if (_keyObject != null)
			{
				// If the SafeNativeHandle was already disposed, this release is what finally frees
				// the memory.
				_keyObject.DangerousRelease();
				_keyObject = null;
			}
			return result;
		}
	}

	/// <summary>
	/// BCRYPT_SECRET_HANDLE of a key agreement.
	/// </summary>
	public sealed class BCryptHashHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public BCryptHashHandle()
			: base(true)
		{
		}

		protected override bool ReleaseHandle() => BCryptDestroySecret(handle) == 0;
	}

	/// <summary>
	/// BCRYPT_HASH_HANDLE.
	/// </summary>
	public sealed class HashObjectHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public HashObjectHandle()
			: base(true)
		{
		}

		protected override bool ReleaseHandle() => BCryptDestroyHash(handle) == 0;
	}

	/// <summary>
	/// KDF_* buffer types of a BCryptBuffer. pml, pmm, pmn, pmo, pmp, pmq and pms are further names
	/// of the hash algorithm, secret prepend, secret append, HMAC key, TLS PRF label, TLS PRF seed
	/// and TLS PRF protocol; pnc is the algorithm id.
	/// </summary>
	public enum BufferKind : int
	{
		/// <summary>
		/// The numeric values are the ones the native API reads from each buffer's type field;
		/// renumbering would break key derivation.
		/// </summary>
		HashAlgorithm = 0,
		SecretPrepend = 1,
		SecretAppend = 2,
		HmacKey = 3,
		TlsPrfLabel = 4,
		TlsPrfSeed = 5,
		SecretHandle = 6,
		TlsPrfProtocol = 7,
		AlgorithmId = 8,

		/// <summary>
		/// Aliases with the same values; they add no new buffer types.
		/// </summary>
		pml = HashAlgorithm,
		pmm = SecretPrepend,
		pmn = SecretAppend,
		pmo = HmacKey,
		pmp = TlsPrfLabel,
		pmq = TlsPrfSeed,
		pms = TlsPrfProtocol,
		pnc = AlgorithmId,
	}

	/// <summary>
	/// BCryptBuffer: byte count (rbj), buffer type (rbk), data pointer (rbl).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeStruct
	{
		/// <summary>
		/// rbj counts the bytes at rbl; both must describe memory that stays valid for the whole
		/// DeriveKey call.
		/// </summary>
		public int rbj;
		public BufferKind rbk;
		public IntPtr rbl;
	}

	/// <summary>
	/// BCryptBufferDesc: version (phz), buffer count (pia), pointer to the buffers (pib).
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct BCryptBufferSet
	{
		/// <summary>
		/// pia must equal the number of NativeStruct entries that pib points to.
		/// </summary>
		public uint phz;
		public int pia;
		public IntPtr pib;
	}

	/// <summary>
	/// BCRYPT_PKCS1_PADDING_INFO.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeSignatureInfo
	{
		/// <summary>
		/// Pointer to a null-terminated UTF-16 hash name, such as one made by StringToHGlobalUni.
		/// </summary>
		public IntPtr HashingAlgorithmIdStr;
	}

	/// <summary>
	/// BCRYPT_PSS_PADDING_INFO.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativePssInfo
	{
		public IntPtr HashingAlgorithmIdStr;
		/// <summary>
		/// Salt length in bytes.
		/// </summary>
		public int SaltSize;
	}

	/// <summary>
	/// BCRYPT_OAEP_PADDING_INFO.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct NativeHashInfo
	{
		public IntPtr hashName;
		public IntPtr Label;
		/// <summary>
		/// Length of the data at Label in bytes; zero when Label is zero.
		/// </summary>
		public int LabelByteCount;
	}

	/// <summary>
	/// BCRYPT_KEY_LENGTHS_STRUCT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct KeySizesInfo
	{
		/// <summary>
		/// Key lengths here are in bits; for example, AES reports 128 to 256 in steps of 64.
		/// </summary>
		public int MinLength;
		public int MaxLength;
		public int Increment;
	}

	/// <summary>
	/// BCRYPT_AUTH_TAG_LENGTHS_STRUCT.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct AuthTagLengthsInfo
	{
		/// <summary>
		/// Tag lengths here are in bytes; for example, AES-GCM reports 12 to 16 in steps of 1.
		/// </summary>
		public int MinLength;
		public int MaxLength;
		public int Increment;
	}

	public enum HashAlgorithmKind
	{
		Sha1 = 0,
		Sha256 = 1,
		Sha512 = 2,
	}

	/// <summary>
	/// Direction of a symmetric transform (EncryptMode or DecryptMode).
	/// </summary>
	public readonly struct CipherModeInfo
	{
		/// <summary>
		/// The mode is not checked; any value other than EncryptMode or DecryptMode is stored as
		/// given.
		/// </summary>
		public CipherModeInfo(int mode)
		{
			Mode = mode;
		}

		public int Mode { get; }
	}

	/// <summary>
	/// One direction of a block cipher: BCryptEncrypt or BCryptDecrypt.
	/// </summary>
	public interface IBlockCipherMode
	{
		/// <summary>
		/// Works on raw pointers, so callers can pass pinned memory at an offset; written receives
		/// the output byte count, and the return value is an NTSTATUS for Check.
		/// </summary>
		uint Transform(BCryptHandle key, IntPtr input, int inputLength, SafeNativeHandle paddingInfo, byte[] iv, int ivLength, IntPtr output, int outputLength, out int written, uint flags);
	}

	/// <summary>
	/// One direction of an authenticated cipher (GCM); the padding info is a
	/// BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO.
	/// </summary>
	public interface IAuthenticatedCipherModeInfo : IBlockCipherMode
	{
	}

	public struct BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_EncryptALGO : IAuthenticatedCipherModeInfo
	{
		/// <summary>
		/// Forwards to the private pointer overload of BCryptEncrypt.
		/// </summary>
		public uint Transform(BCryptHandle key, IntPtr input, int inputLength, SafeNativeHandle paddingInfo, byte[] iv, int ivLength, IntPtr output, int outputLength, out int written, uint flags)
			=> BCryptEncrypt(key, input, inputLength, paddingInfo, iv, ivLength, output, outputLength, out written, flags);
	}

	public struct BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO_DecryptALGO : IAuthenticatedCipherModeInfo
	{
		/// <summary>
		/// Forwards to the private pointer overload of BCryptDecrypt.
		/// </summary>
		public uint Transform(BCryptHandle key, IntPtr input, int inputLength, SafeNativeHandle paddingInfo, byte[] iv, int ivLength, IntPtr output, int outputLength, out int written, uint flags)
			=> BCryptDecrypt(key, input, inputLength, paddingInfo, iv, ivLength, output, outputLength, out written, flags);
	}

	/// <summary>
	/// Throws a <see cref="CryptographicException"/> for a failing NTSTATUS.
	/// </summary>
	public static void Check(uint status)
	{
		// Only zero counts as success, so informational and warning statuses also throw; status 1,
		// for example, gives "CNG call failed (0x00000001).".
		if (status != 0)
			throw new CryptographicException(string.Format("CNG call failed (0x{0:X8}).", status));
	}

	/// <summary>
	/// Aliases of Check that behave the same.
	/// </summary>
	public static void CheckStatus(uint status) => Check(status);

	public static void ThrowOnError(uint status) => Check(status);

	public static void ThrowIfError(uint status) => Check(status);

	/// <summary>
	/// CharSet.Unicode marshals the algorithm and implementation names as UTF-16, which is the form
	/// CNG expects.
	/// </summary>
	[DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
	public static extern uint BCryptOpenAlgorithmProvider(out AlgorithmHandle algorithm, string algId, string implementation, uint flags);

	[DllImport("bcrypt.dll")]
	private static extern uint BCryptCloseAlgorithmProvider(IntPtr algorithm, uint flags);

	[DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
	public static extern uint BCryptSetProperty(SafeHandle obj, string property, byte[] input, int inputSize, uint flags);

	/// <summary>
	/// Called with a null output buffer, it only reports the size it needs in resultSize.
	/// </summary>
	[DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
	public static extern uint BCryptGetProperty(SafeHandle obj, string property, byte[] output, int outputSize, ref int resultSize, uint flags);

	/// <summary>
	/// The same native function, writing into unmanaged memory, for example to read a KeySizesInfo.
	/// </summary>
	[DllImport("bcrypt.dll", CharSet = CharSet.Unicode, EntryPoint = "BCryptGetProperty")]
	public static extern uint BCryptGetPropertyToPointer(SafeHandle obj, string property, IntPtr output, int outputSize, ref int resultSize, uint flags);

	/// <summary>
	/// hashObject must hold at least ObjectLength bytes; a non-null secret keys an HMAC when the
	/// provider was opened with the HMAC flag.
	/// </summary>
	[DllImport("bcrypt.dll")]
	public static extern uint BCryptCreateHash(AlgorithmHandle algorithm, out HashObjectHandle hash, SafeNativeHandle hashObject, int hashObjectSize, byte[] secret, int secretSize, uint flags);

	[DllImport("bcrypt.dll")]
	public static extern uint BCryptHashData(HashObjectHandle hash, byte[] input, int inputSize, uint flags);

	[DllImport("bcrypt.dll")]
	public static extern uint BCryptFinishHash(HashObjectHandle hash, byte[] output, int outputSize, uint flags);

	[DllImport("bcrypt.dll")]
	private static extern uint BCryptDestroyHash(IntPtr hash);

	[DllImport("bcrypt.dll")]
	public static extern uint BCryptGenerateSymmetricKey(AlgorithmHandle algorithm, out BCryptHandle key, SafeNativeHandle keyObject, int keyObjectSize, byte[] secret, int secretSize, uint flags);

	/// <summary>
	/// A generated pair must go through BCryptFinalizeKeyPair before it can be used or exported.
	/// </summary>
	[DllImport("bcrypt.dll")]
	public static extern uint BCryptGenerateKeyPair(AlgorithmHandle algorithm, out BCryptHandle key, int length, uint flags);

	[DllImport("bcrypt.dll")]
	public static extern uint BCryptFinalizeKeyPair(BCryptHandle key, uint flags);

	[DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
	public static extern uint BCryptImportKeyPair(AlgorithmHandle algorithm, BCryptHandle importKey, string blobType, out BCryptHandle key, byte[] input, int inputSize, uint flags);

	/// <summary>
	/// With a null output buffer, only the required size is returned.
	/// </summary>
	[DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
	public static extern uint BCryptExportKey(BCryptHandle key, BCryptHandle exportKey, string blobType, byte[] output, int outputSize, out int resultSize, uint flags);

	[DllImport("bcrypt.dll")]
	private static extern uint BCryptDestroyKey(IntPtr key);

	/// <summary>
	/// paddingInfo points to a NativeSignatureInfo or NativePssInfo chosen by flags, or is zero for
	/// ECDSA.
	/// </summary>
	[DllImport("bcrypt.dll")]
	public static extern uint BCryptSignHash(BCryptHandle key, IntPtr paddingInfo, byte[] hash, int hashSize, byte[] signature, int signatureSize, out int resultSize, uint flags);

	/// <summary>
	/// A signature that does not match gives a nonzero status rather than false, so passing the
	/// result to Check throws.
	/// </summary>
	[DllImport("bcrypt.dll")]
	public static extern uint BCryptVerifySignature(BCryptHandle key, IntPtr paddingInfo, byte[] hash, int hashSize, byte[] signature, int signatureSize, uint flags);

	[DllImport("bcrypt.dll")]
	public static extern uint BCryptEncrypt(BCryptHandle key, byte[] input, int inputSize, SafeNativeHandle paddingInfo, byte[] iv, int ivSize, byte[] output, int outputSize, out int resultSize, uint flags);

	[DllImport("bcrypt.dll")]
	public static extern uint BCryptDecrypt(BCryptHandle key, byte[] input, int inputSize, SafeNativeHandle paddingInfo, byte[] iv, int ivSize, byte[] output, int outputSize, out int resultSize, uint flags);

	[DllImport("bcrypt.dll")]
	private static extern uint BCryptEncrypt(BCryptHandle key, IntPtr input, int inputSize, SafeNativeHandle paddingInfo, byte[] iv, int ivSize, IntPtr output, int outputSize, out int resultSize, uint flags);

	[DllImport("bcrypt.dll")]
	private static extern uint BCryptDecrypt(BCryptHandle key, IntPtr input, int inputSize, SafeNativeHandle paddingInfo, byte[] iv, int ivSize, IntPtr output, int outputSize, out int resultSize, uint flags);

	/// <summary>
	/// The resulting secret handle is the input to DeriveKey.
	/// </summary>
	[DllImport("bcrypt.dll", EntryPoint = "BCryptSecretAgreement")]
	public static extern uint SecretAgreement(BCryptHandle privateKey, BCryptHandle publicKey, out BCryptHashHandle secret, uint flags);

	/// <summary>
	/// parameterList describes BufferKind entries for the named KDF; a null derivedKey reports the
	/// needed size.
	/// </summary>
	[DllImport("bcrypt.dll", CharSet = CharSet.Unicode, EntryPoint = "BCryptDeriveKey")]
	public static extern uint DeriveKey(BCryptHashHandle secret, string kdf, ref BCryptBufferSet parameterList, byte[] derivedKey, uint derivedKeySize, out uint resultSize, uint flags);

	[DllImport("bcrypt.dll")]
	private static extern uint BCryptDestroySecret(IntPtr secret);
}
