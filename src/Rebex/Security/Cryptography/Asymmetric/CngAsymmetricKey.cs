/*
 * Wraps an NCrypt (CNG) key handle as an asymmetric key that can sign hashes, decrypt with RSA,
 * export its public and private parts, delete itself, and be created by importing a private key.
 * The constructor reads the key's "Algorithm Group" property once into _algId, and every later
 * operation branches on that value. The native calls for signing, decrypting, reading properties
 * and exporting all run twice: first with no output buffer to learn the size, then with a buffer
 * of that size. Public operations call ThrowIfDisposed first so a released handle is never passed
 * to NCrypt.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Cng;
using Rebex.Security.Cryptography.Pkcs;
// ReSharper disable All
#pragma warning disable CA1416

[SupportedOSPlatform("windows")]
internal partial class CngAsymmetricKey : CngKeyBase
{
    /// <summary>
    /// Algorithm family fixed by the constructor; an unrecognised group becomes -1, for which both
    /// IsSupported overloads return false, Decrypt throws, and SignHash takes the non-RSA,
    /// no-padding path.
    /// </summary>
    private readonly AsymmetricKeyAlgorithmId _algId;

    /// <summary>
    /// Хендл ключа.
    /// </summary>
    private readonly IntPtr _keyHandle;
    /// <summary>
    /// Kept together with _storeHandle for freeHandles, the release routine that Free delegates to.
    /// </summary>
    private readonly bool _ownsKey;
    private readonly IntPtr _storeHandle;
    /// <summary>
    /// Set true only after NCryptDeleteKey succeeds, just before DeleteKey disposes this instance.
    /// </summary>
    private bool _isDeleted;

    /// <summary>
    /// Format string filled with the algorithm traits when ExportPublicKey finds no descriptor or
    /// no key converter.
    /// </summary>
    private const string UnsupportedCngAlgorithm = "Could not find parser for the: {0}";
    /// <summary>
    /// Prefix joined with the key size to name a curve, for example 256 bits gives "nistp256".
    /// </summary>
    private const string Nistp = "nistp";

    /// <summary>
    /// Values passed as the NCrypt dwFlags argument: PKCS#1, OAEP or PSS padding selection, and the
    /// silent flag used by delete and export when no UI may be shown.
    /// </summary>
    private const int PadPkcs1 = 2;
    private const int PadOaep = 4;
    private const int PadPss = 8;
    private const int NCryptSilentFlag = 64;

    /// <summary>
    /// GetStringProperty reads through _keyHandle, so the handle must be assigned before the
    /// algorithm group is queried below.
    /// </summary>
    public CngAsymmetricKey(IntPtr keyHandle, IntPtr storeHandle, Func<CspParameters> parametersFactory, bool ownsKey)
        : base(parametersFactory)
    {
        _keyHandle = keyHandle;
        _storeHandle = storeHandle;
        _ownsKey = ownsKey;
        // The property comes back as UTF-16 with trailing NULs trimmed, so it can be matched
        // against the plain case labels.
        string orgName = GetStringProperty("Algorithm Group");

        switch (orgName)
        {
            case "RSA":
            {
                _algId = AsymmetricKeyAlgorithmId.RSA;
                break;
            }
            case "DSA":
            {
                _algId = AsymmetricKeyAlgorithmId.DSA;
                break;
            }
            case "ECDSA":
            {
                _algId = AsymmetricKeyAlgorithmId.ECDsa;
                break;
            }
            case "ECDH":
            {
                _algId = AsymmetricKeyAlgorithmId.ECDH;
                break;
            }
            case "DH":
            {
                _algId = AsymmetricKeyAlgorithmId.DiffieHellman;
                break;
            }
            default:
            {
                // Sentinel value outside the enum, so every switch on _algId falls to its default
                // branch.
                _algId = (AsymmetricKeyAlgorithmId) (-1);
                break;
            }
        }
    }

    /// <summary>
    /// Both the native library and the ArgumentValidator policy must allow CNG.
    /// </summary>
    public static bool IsCngAvailable => NCryptNative.IsAvailable && ArgumentValidator.IsCngAllowed;

    /// <summary>
    /// RSA accepts PKCS#1, or PSS only when the message hash equals the mask-generation hash; DSA
    /// and ECDSA accept no padding. Then only SHA-1 and SHA-2 hashes pass, so RSA/PSS with SHA256
    /// and mask hash SHA1 returns false.
    /// </summary>
    public override bool IsSupported(SignVerifyParameters signVerifyParameters)
    {
        switch (_algId)
        {
            case AsymmetricKeyAlgorithmId.RSA:
            {
                if (signVerifyParameters.PaddingScheme != KeyExchangeStatus.Pkcs1 &&
                    (signVerifyParameters.PaddingScheme != KeyExchangeStatus.Pss2 ||
                     signVerifyParameters.HashAlgorithm != signVerifyParameters.MaskGenHashAlgorithm))
                {
                    return false;
                }

                break;
            }
            case AsymmetricKeyAlgorithmId.DSA:
            case AsymmetricKeyAlgorithmId.ECDsa:
            {
                if (signVerifyParameters.PaddingScheme != KeyExchangeStatus.None)
                {
                    return false;
                }

                if (signVerifyParameters.HashAlgorithm == SignatureHashAlgorithm.MD5SHA1)
                {
                    return false;
                }

                break;
            }
            default:
                return false;
        }

        switch (signVerifyParameters.HashAlgorithm)
        {
            // MD5SHA1 is reported as unsupported here because SignHash throws for it.
            case SignatureHashAlgorithm.MD5SHA1:
                return false;
            case SignatureHashAlgorithm.SHA1:
            case SignatureHashAlgorithm.SHA256:
            case SignatureHashAlgorithm.SHA384:
            case SignatureHashAlgorithm.SHA512:
                return true;
            default:
                return false;
        }
    }

    public override byte[] SignHash(byte[] hash, SignVerifyParameters signVerifyParameters)
    {
        ThrowIfDisposed();
        SignatureHashAlgorithm hashAlgorithm = signVerifyParameters.HashAlgorithm;
        // Rejected before any native memory is allocated, matching the false that IsSupported
        // reports for MD5SHA1.
        if (hashAlgorithm == SignatureHashAlgorithm.MD5SHA1)
        {
            throw new CryptographicException("MD5SHA1 signatures are not supported for CNG keys.");
        }
        IDisposable disposable = null;
        try
        {
            KeyExchangeStatus paddingScheme = signVerifyParameters.PaddingScheme;
            IntPtr paddingInfo;
            int dwFlags;
            if (_algId == AsymmetricKeyAlgorithmId.RSA)
            {
                if (paddingScheme == KeyExchangeStatus.Pkcs1)
                {
                    // PKCS#1 padding info is a single pointer to a NUL-terminated UTF-16 hash
                    // name, and the name is stored right after that pointer in the same buffer.
                    // With 8-byte pointers and "SHA256", the buffer is 8 + 14 = 22 bytes, offset 0
                    // holds buffer+8, and the name starts at offset 8.
                    byte[] algorithmName = Encoding.Unicode.GetBytes(hashAlgorithm.ToString() + "\0");
                    NativeBuffer buffer = new NativeBuffer(IntPtr.Size + algorithmName.Length);
                    // Tracked so the finally block frees the native buffer even if signing throws.
                    disposable = buffer;
                    buffer.WriteIntPtr(0, new IntPtr(buffer.ToIntPtr().ToInt64() + IntPtr.Size));
                    buffer.Write(algorithmName, 0, algorithmName.Length, IntPtr.Size);
                    paddingInfo = buffer.ToIntPtr();
                    dwFlags = PadPkcs1;
                }
                else
                {
                    if (paddingScheme != KeyExchangeStatus.Pss2)
                    {
                        throw new CryptographicException("Padding scheme is not supported for this algorithm.");
                    }

                    if (signVerifyParameters.HashAlgorithm != signVerifyParameters.MaskGenHashAlgorithm)
                    {
                        throw new CryptographicException("RSA/PSS with mismatched hash algorithms is not supported for this key.");
                    }

                    // The PSS marshaler carries the hash and salt length, and its IntPtr
                    // conversion supplies the native structure pointer.
                    PssSignatureMarshaler pssInfo = new PssSignatureMarshaler(signVerifyParameters.HashAlgorithm, signVerifyParameters.SaltLength);
                    disposable = pssInfo;
                    paddingInfo = (IntPtr) pssInfo;
                    dwFlags = PadPss;
                }
            }
            else
            {
                if (paddingScheme != KeyExchangeStatus.None)
                {
                    throw new CryptographicException("Padding scheme is not supported for this algorithm.");
                }
                // DSA and ECDSA signing uses no padding structure and no padding flag.
                paddingInfo = IntPtr.Zero;
                dwFlags = 0;
            }
            // With a null output buffer this call only reports the required signature length.
            int num = NCryptNative.NCryptSignHash(_keyHandle, paddingInfo, hash, hash.Length, null, 0, out int signatureLength, dwFlags);
            if (num != 0)
            {
                throw new CryptographicException(StringFormatter.Format("Unable to prepare to sign hash using CNG key (0x{0:X8}).", num));
            }
            byte[] array = new byte[signatureLength];
            num = NCryptNative.NCryptSignHash(_keyHandle, paddingInfo, hash, hash.Length, array, signatureLength, out signatureLength, dwFlags);
            if (num != 0)
            {
                throw new CryptographicException(StringFormatter.Format("Unable to sign hash using CNG key (0x{0:X8}).", num));
            }
            // Trims the array to the length the second call actually wrote.
            array = ByteArrayHelper.GetTruncatedArray(array, 0, signatureLength);
            return array;
        }
        finally
        {
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// Only the hash match is checked here; the padding scheme itself is checked in Decrypt, which
    /// throws for anything but PKCS#1 or OAEP.
    /// </summary>
    public override bool IsSupported(PaddingInfo paddingInfo)
    {
        if (_algId != AsymmetricKeyAlgorithmId.RSA)
        {
            return false;
        }
        if (paddingInfo.MaskGenHashAlgorithm != paddingInfo.HashAlgorithm)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// RSA decryption through NCryptDecrypt. OAEP passes a hash-info structure and PKCS#1 passes a
    /// null pointer, and the size-then-fill calls follow.
    /// </summary>
    public override byte[] Decrypt(byte[] rgb, PaddingInfo paddingInfo)
    {
        ThrowIfDisposed();
        if (_algId != AsymmetricKeyAlgorithmId.RSA)
        {
            throw new CryptographicException("Decryption is only supported with RSA algorithm.");
        }
        int flags;
        HashInfoMarshaler hashInfo;
        switch (paddingInfo.PaddingScheme)
        {
            case EncryptionPadding.Pkcs1:
                hashInfo = null;
                flags = PadPkcs1;
                break;
            case EncryptionPadding.Oaep:
                if (paddingInfo.MaskGenHashAlgorithm != paddingInfo.HashAlgorithm)
                {
                    throw new CryptographicException("RSA/OAEP with mismatched hash algorithms is not supported for this key.");
                }
                // Carries the OAEP hash algorithm and label; it is disposed in the finally block
                // through the disposable variable.
                hashInfo = new HashInfoMarshaler(paddingInfo.HashAlgorithm, paddingInfo.Label);
                flags = PadOaep;
                break;
            default:
                throw new CryptographicException("Padding scheme is not supported for this algorithm.");
        }
        IDisposable disposable = hashInfo;

        try
        {
            IntPtr value = hashInfo != null ? (IntPtr) hashInfo : IntPtr.Zero;
            ThrowIfDisposed();
            int num;
            int num2 = NCryptNative.NCryptDecrypt(_keyHandle, rgb, rgb.Length, value, null, 0, out num, flags);
            // A negative size is refused before it can be used to allocate the output array.
            if (num2 != 0 || num < 0)
            {
                throw new CryptographicException(StringFormatter.Format("Unable to decrypt value using CNG key (0x{0:X8}).", num2));
            }
            byte[] array = new byte[num];
            num2 = NCryptNative.NCryptDecrypt(_keyHandle, rgb, rgb.Length, value, array, num, out num, flags);
            if (num2 != 0)
            {
                throw new CryptographicException(StringFormatter.Format("Unable to decrypt value using CNG key (0x{0:X8}).", num2));
            }
            // Keeps only the count of plaintext bytes reported by the second call.
            array = ByteArrayHelper.GetTruncatedArray(array, 0, num);
            return array;
        }
        finally
        {
            if (disposable != null)
            {
                disposable.Dispose();
            }
        }
    }

    /// <summary>
    /// On failure, DeleteKey either throws or returns quietly with the instance still usable. On
    /// success, it marks the key deleted and disposes it so the handle is not used again.
    /// </summary>
    public void DeleteKey(bool silent, bool throwOnError)
    {
        ThrowIfDisposed();
        int num = NCryptNative.NCryptDeleteKey(_keyHandle, silent ? NCryptSilentFlag : 0);
        if (num != 0)
        {
            if (throwOnError)
            {
                throw new CryptographicException(StringFormatter.Format("Unable to delete CNG key (0x{0:X8}).", num));
            }
            return;
        }
        _isDeleted = true;
        Dispose();
    }

    /// <summary>
    /// Opens the key only to test for it; the using statement disposes the opened instance at once,
    /// and a null result means no such key.
    /// </summary>
    public static bool KeyExists(CspParameters cspParameters)
    {
        using CngAsymmetricKey tryOpenCngHandle = TryOpenCngHandle(cspParameters, true, false);
        return tryOpenCngHandle != null;
    }

    /// <summary>
    /// Exports a public blob (ECC or generic by algorithm), describes it by algorithm, bit length
    /// and curve, then finds a descriptor whose converter turns the blob into PublicKeyInfo.
    /// </summary>
    public PublicKeyInfo ExportPublicKey()
    {
        ThrowIfDisposed();
        bool self = isEcdhOrEcdsaAlgorithm();
        string str = (self ? "ECCPUBLICBLOB" : "PUBLICBLOB");
        byte[] array = ExportKey(true, str);
        BCryptAlgorithmTraits algorithmTraits = new BCryptAlgorithmTraits
        {
            AlgorithmId = _algId,
            KeySizeInBits = new int?(BitConverter.ToInt32(GetProperty("Length"), 0))
        };
        tryDetectCurveFromBlob(array, algorithmTraits);
        BCryptAsymmetricAlgorithmDescriptor asymmetricAlgorithmDescriptor = BCryptAsymmetricAlgorithmDescriptor.TryFindDescriptor(algorithmTraits);
        // Both a missing descriptor and a descriptor without a key converter end here.
        if (asymmetricAlgorithmDescriptor == null || !asymmetricAlgorithmDescriptor.KeyInfo.HasKeyConverter)
        {
            throw new CryptographicException(StringFormatter.Format(UnsupportedCngAlgorithm, algorithmTraits));
        }
        return asymmetricAlgorithmDescriptor.KeyInfo.KeyConverter.FromBcryptBlob(array);
    }

    /// <summary>
    /// При отсутстивии параметров в PublicKey ECC выставляем значение по умолчанию
    /// </summary>
    private void tryDetectCurveFromBlob(byte[] publicKeyBlob, BCryptAlgorithmTraits bCryptAlgorithmTraits)
    {
        if (!isEcdhOrEcdsaAlgorithm())
        {
            return;
        }
        if (EcKeyBlobConverter.IsGenericKeyBlob(publicKeyBlob))
        {
            bCryptAlgorithmTraits.Curve = GetStringProperty("ECCCurveName").ToLowerInvariant();
            return;
        }
        bCryptAlgorithmTraits.Curve = Nistp + bCryptAlgorithmTraits.KeySizeInBits.ToString();
    }

    /// <summary>
    /// Определяем алгоритм ключа: ECDSA или ECDH
    /// </summary>
    private bool isEcdhOrEcdsaAlgorithm()
    {
        return (_algId == AsymmetricKeyAlgorithmId.ECDsa || _algId == AsymmetricKeyAlgorithmId.ECDH);
    }

    /// <summary>
    /// RSA keys go through the full private blob only when ArgumentValidator says blob export is
    /// required and PKCS#8 export is not supported. Every other case exports PKCS#8 and imports it
    /// into a new AsymmetricPrivateKey.
    /// </summary>
    public override AsymmetricPrivateKey GetPrivateKey(bool silent)
    {
        ThrowIfDisposed();
        switch (_algId)
        {
            case AsymmetricKeyAlgorithmId.RSA:
                if (ArgumentValidator.RsaRequiresBlobExport && !ArgumentValidator.RsaSupportsPkcs8Export)
                {
                    return getRsaPrivateKey(silent);
                }
                break;
        }
        byte[] property = ExportKey(silent, "PKCS8_PRIVATEKEY");
        AsymmetricPrivateKey asymmetricKey = new AsymmetricPrivateKey();
        asymmetricKey.ImportFromPrivateKeyInfo(property, null);
        return asymmetricKey;
    }

    /// <summary>
    /// Exports RSAFULLPRIVATEBLOB, parses it into RSAParameters with SingletonHolder.Primary, and
    /// round-trips them through an RsaCngKey to build the result. In FIPS-only mode it throws after
    /// parsing.
    /// </summary>
    private AsymmetricPrivateKey getRsaPrivateKey(bool silent)
    {
        byte[] property = ExportKey(silent, "RSAFULLPRIVATEBLOB");
        RSAParameters rsaParameters = SingletonHolder.Primary.ParseBlob(property).ExportRsaParameters();
        if (CryptoSettings.UseFipsAlgorithmsOnly)
        {
            throw new CryptographicException("Unable to export RSA CNG private key on Windows Vista in FIPS-only mode.");
        }
        RsaCngKey rsaKey = new RsaCngKey();
        rsaKey.ImportParameters(rsaParameters);
        return new AsymmetricPrivateKey(rsaKey.ExportParameters(true));
    }

    protected override void Free(bool disposing) => freeHandles(disposing);

    /// <summary>
    /// Imports the key into NCrypt under the given options, then reopens it by the container name
    /// from the same options. The import must come first because opening needs the stored key to
    /// exist.
    /// </summary>
    internal static CngAsymmetricKey ImportPrivateKey(AsymmetricPrivateKey privateKey, KeyCreationOptions cngOptions)
    {
        if (privateKey == null)
        {
            throw new ArgumentNullException("privateKey");
        }
        importKeyInNcrypt(privateKey, cngOptions);
        var cspParameters = createCspParametersFromOptions(cngOptions);
        return TryOpenCngHandle(cspParameters, true, true);
    }

    /// <summary>
    /// Any nonzero status from NCryptFreeObject is turned into an exception by ThrowIfFailed.
    /// </summary>
    private static void freeObject(IntPtr handle)
    {
        NCryptNative.ThrowIfFailed(NCryptNative.NCryptFreeObject(handle));
    }

    /// <summary>
    /// Opens the software key storage provider by name and returns its handle; a nonzero status
    /// throws.
    /// </summary>
    private static IntPtr openStorageProvider()
    {
        int num = NCryptNative.NCryptOpenStorageProvider(out var phAlgorithm, "Microsoft Software Key Storage Provider", 0);
        NCryptNative.ThrowIfFailed(num);
        return phAlgorithm;
    }

    /// <summary>
    /// Конвертация <see cref="KeyCreationOptions"/> в <see cref="CspParameters"/>.
    /// </summary>
    private static CspParameters createCspParametersFromOptions(KeyCreationOptions cngOptions)
    {
        // Provider type 0 with the software key storage provider name and the container from the
        // options, so TryOpenCngHandle can find the key that was just imported.
        var cspParameters = new CspParameters(0, "Microsoft Software Key Storage Provider", cngOptions.ContainerName);
        if (cngOptions.MachineKeyStore)
        {
            cspParameters.Flags |= CspProviderFlags.UseMachineKeyStore;
        }
        // KeyNumber is reset to 0 after the flags are set.
        cspParameters.KeyNumber = 0;
        return cspParameters;
    }

    /// <summary>
    /// Passes the caller's flags straight to NCryptFinalizeKey and throws on a nonzero status.
    /// </summary>
    private static void finalizeKey(IntPtr phObject, uint flags)
    {
        int num = NCryptNative.NCryptFinalizeKey(phObject, flags);
        NCryptNative.ThrowIfFailed(num);
    }

    private static void setExportableProperty(IntPtr keyHandle)
    {
        // The "Export Policy" value is written as a 4-byte integer in the byte order BitConverter
        // produces.
        var value = BitConverter.GetBytes(3);
        int num = NCryptNative.NCryptSetProperty(keyHandle, "Export Policy", value, value.Length, 0U);
        NCryptNative.ThrowIfFailed(num);
    }

    /// <summary>
    /// Serialises the key as unencrypted raw PKCS#8 DER into memory and returns the bytes.
    /// </summary>
    private static byte[] exportPKSC8FromPrivateKeyAsDer(AsymmetricPrivateKey privateKey)
    {
        var memoryStream = new MemoryStream();
        privateKey.ExportPrivateKey(memoryStream, null, PrivateKeyFormat.RawPkcs8);
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Экспорт значения свойства ключа в NCrypt.
    /// </summary>
    private byte[] GetProperty(string propertyName)
    {
        // GetProperty is also reached from the constructor through GetStringProperty; there the
        // handle is already set.
        ThrowIfDisposed();
        int bufferSize;
        // The first call, with a null buffer, only reports the property size; a negative size is
        // treated as failure.
        int num = NCryptNative.NCryptGetProperty(_keyHandle, propertyName, null, 0, out bufferSize, 0);
        if (num != 0 || bufferSize < 0)
        {
            throw new CryptographicException(
                StringFormatter.Format("Unable to get CNG key property (0x{0:X8}).", num));
        }
        byte[] array = new byte[bufferSize];
        num = NCryptNative.NCryptGetProperty(_keyHandle, propertyName, array,
            bufferSize, out bufferSize, 0);
        if (num != 0)
        {
            throw new CryptographicException(
                StringFormatter.Format("Unable to get CNG key property (0x{0:X8}).", num));
        }
        // Trims the array to the size reported by the second call.
        array = ByteArrayHelper.GetTruncatedArray(array, 0, bufferSize);
        return array;
    }

    private string GetStringProperty(string propertyName)
    {
        var property = GetProperty(propertyName);
        return Encoding.Unicode.GetString(property).TrimEnd('\0');
    }

    /// <summary>
    /// Экспорт ключа из NCrypt в виде BLOB заданного типа.
    /// </summary>
    private byte[] ExportKey(bool silent, string blobType)
    {
        // Callers check disposal before calling this. The silent flag stops NCrypt from prompting,
        // and the two calls size and then fill the blob.
        int flags = silent ? NCryptSilentFlag : 0;
        int size;
        int num = NCryptNative.NCryptExportKey(_keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, null, 0, out size, flags);
        if (num != 0 || size < 0)
        {
            throw new CryptographicException(
                StringFormatter.Format("Unable to export CNG key (0x{0:X8}).", num));
        }
        byte[] array = new byte[size];
        num = NCryptNative.NCryptExportKey(_keyHandle, IntPtr.Zero, blobType, IntPtr.Zero, array, size, out size, flags);
        if (num != 0)
        {
            throw new CryptographicException(
                StringFormatter.Format("Unable to export CNG key (0x{0:X8}).", num));
        }
        return array;
    }

    /// <summary>
    /// Small mutable holder; GetParameters returns whatever Parameters holds at the time of the
    /// call.
    /// </summary>
    private sealed class CspParametersHolder
    {
        public CspParameters Parameters;

        internal CspParameters GetParameters() => Parameters;
    }
}
#pragma warning restore CA1416
