/*
 * Wraps a Windows CNG (BCrypt) asymmetric key handle and exposes key import and export, key-pair
 * generation, signing, verification, RSA encryption and ECDH key-material derivation on it. A key
 * enters `_key` in one of two ways: by importing a CNG blob (public or private) or by lazy
 * generation through TryGenerateKey the first time an operation needs a key. HasPublicKey and
 * HasPrivateKey record which half is usable, and `RawKey` keeps a copy of an imported private
 * blob. Native calls that return a byte buffer are made twice: first to learn the size, then to
 * fill the buffer. Static members probe, once per process, what the platform supports, and cache
 * those answers for descriptor lookups.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Interfaces;
using Rebex.Utils.Functional;
using static BCryptNative;

namespace Rebex.Security.Cryptography.Cng
{
    internal abstract class BCryptAsymmetricAlgorithmBase : IDisposable, IAsymmetricAlgorithm
    {
        private const uint STATUS_SUCCESS = 0;
        private const uint STATUS_INVALID_SIGNATURE = 0xC000A000;
        private const uint STATUS_INVALID_PARAMETER = 0xC000000D;

        private const uint BCRYPT_PAD_PKCS1 = 2;
        private const uint BCRYPT_PAD_OAEP = 4;
        private const uint BCRYPT_PAD_PSS = 8;

        /// <summary>
        /// Native key handle; null until a key is imported or generated, and released by
        /// Dispose(bool).
        /// </summary>
        private BCryptHandle _key;
        private readonly int _keySize;
        private readonly string _name;
        private bool _disposed;
        private bool _hasPrivateKey;
        private bool _hasPublicKey;
        /// <summary>
        /// Copy of the last imported private CNG blob; cleared when a public key is imported
        /// instead.
        /// </summary>
        private byte[] _rawKey;
        private BCryptAsymmetricAlgorithmDescriptor _algorithmDescriptor;
        private readonly CngKeyConverter _keyConverter;

        public abstract bool IsSupported(SignVerifyParameters signVerifyParameters);

        /// <summary>
        /// Caches support answers per (algorithm name, FIPS-only setting) pair, so each distinct
        /// pair is probed only once; AlgorithmSupportedParams provides the value equality that keys
        /// the cache.
        /// </summary>
        private static readonly Func<AlgorithmSupportedParams, AlgorithmSupportResult> _isSupportedFunc =
            FuncUtils.FuncMemoize<AlgorithmSupportResult, AlgorithmSupportedParams>(isSupportedInner);

        /// <summary>
        /// Both probes below create real ECDH keys and derive from them, so Lazy with
        /// ExecutionAndPublication runs each probe at most once even under concurrent first access.
        /// </summary>
        private static readonly Lazy<bool> _isRawSharedSecretSupported =
            new Lazy<bool>(isRawSharedSecretSupportedInner, LazyThreadSafetyMode.ExecutionAndPublication);

        private static readonly Lazy<bool> _isExtendedMasterSecretSupported =
            new Lazy<bool>(isExtendedMasterSecretSupportedInner, LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>
        /// Empty handle passed as the import/export key argument of BCryptImportKeyPair and
        /// BCryptExportKey, meaning no wrapping key: blobs are read and written in plain form.
        /// </summary>
        private static readonly BCryptHandle _unusedSafeKeyHandle = new BCryptHandle();

        /// <summary>
        /// Name, key size and converter are captured once here, so later property reads do not
        /// depend on the descriptor reference.
        /// </summary>
        protected BCryptAsymmetricAlgorithmBase(BCryptAsymmetricAlgorithmDescriptor algorithmDescriptor)
        {
            if (algorithmDescriptor == null)
                throw new ArgumentNullException(nameof(algorithmDescriptor));

            _algorithmDescriptor = algorithmDescriptor;
            _name = algorithmDescriptor.ComplexName.Name;
            _keySize = algorithmDescriptor.KeyInfo.KeySize.SizeInBits;
            _keyConverter = algorithmDescriptor.KeyInfo.KeyConverter;
        }

        public BCryptAsymmetricAlgorithmDescriptor AlgorithmDescriptor
        {
            get
            {
                ThrowIfDisposed();
                return _algorithmDescriptor;
            }
            private set
            {
                ThrowIfDisposed();
                _algorithmDescriptor = value;
            }
        }

        public virtual AsymmetricKeyAlgorithmId AlgorithmId
        {
            get
            {
                ThrowIfDisposed();
                return AlgorithmDescriptor.AsymmetricKeyAlgorithmId;
            }
        }

        public virtual string Name
        {
            get
            {
                ThrowIfDisposed();
                return _name;
            }
        }

        public virtual int KeySize
        {
            get
            {
                ThrowIfDisposed();
                return _keySize;
            }
        }

        public virtual CngKeyConverter KeyConverter
        {
            get
            {
                ThrowIfDisposed();
                return _keyConverter;
            }
        }

        protected virtual bool HasPublicKey
        {
            get
            {
                ThrowIfDisposed();
                return _hasPublicKey;
            }
            private set
            {
                ThrowIfDisposed();
                _hasPublicKey = value;
            }
        }

        protected virtual bool HasPrivateKey
        {
            get
            {
                ThrowIfDisposed();
                return _hasPrivateKey;
            }
            private set
            {
                ThrowIfDisposed();
                _hasPrivateKey = value;
            }
        }

        protected virtual byte[] RawKey
        {
            get
            {
                ThrowIfDisposed();
                return _rawKey;
            }
            set
            {
                ThrowIfDisposed();
                _rawKey = value;
            }
        }

        /// <summary>
        /// Imports a public key given as a CNG blob; refuses to run if any key, public or private,
        /// is already loaded or generated.
        /// </summary>
        public virtual void FromPublicKey(byte[] publicKey)
        {
            ThrowIfDisposed();
            if (IsKeyCreated())
                ThrowKeyPresent();

            FromCngPublicKeyBlob(publicKey);
        }

        /// <summary>
        /// After a successful import both flags are set, because a CNG private blob also carries
        /// the public part. If the native import throws, the flags and RawKey stay unchanged.
        /// </summary>
        public virtual void FromCngPrivateKeyBlob(byte[] privateKey)
        {
            ThrowIfDisposed();
            if (IsKeyCreated())
                ThrowKeyPresent();

            DoFromPrivateKey(privateKey);

            setPrivatePublicPresent();
            // Cloned so that later changes to the caller's array do not alter the stored copy.
            RawKey = (byte[])privateKey.Clone();
        }

        /// <summary>
        /// The presence check happens inside FromCngPrivateKeyBlob, after the conversion, so a
        /// second key is still rejected.
        /// </summary>
        public virtual void FromPrivateKey(AsymmetricPrivateKey privateKey)
        {
            ThrowIfDisposed();
            byte[] cngPrivateKeyBlob = KeyConverter.GetCngPrivateKeyBlob(privateKey);
            FromCngPrivateKeyBlob(cngPrivateKeyBlob);
        }

        public virtual bool IsSupported(PaddingInfo paddingInfo) => false;

        /// <summary>
        /// The flag is set only after Dispose(true) runs, so virtual overrides can still use
        /// members guarded by ThrowIfDisposed while releasing resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            _disposed = true;
        }

        public virtual void FromPublicKey(PublicKeyInfo publicKeyInfo)
        {
            ThrowIfDisposed();
            if (IsKeyCreated())
                ThrowKeyPresent();

            byte[] blob = KeyConverter.GetCngPublicKeyBlob(publicKeyInfo);
            FromCngPublicKeyBlob(blob);
        }

        /// <summary>
        /// Generates a new key pair first if none exists, then converts the exported CNG public
        /// blob to a PublicKeyInfo.
        /// </summary>
        public virtual PublicKeyInfo GetPublicKey()
        {
            ThrowIfDisposed();
            byte[] blob = DoGetPublicKey();

            return KeyConverter.GetPublicKeyInfo(blob);
        }

        /// <summary>
        /// Goes through EnsurePrivateKeyPresent, so on an empty instance this generates a new pair;
        /// it throws if only a public key was imported.
        /// </summary>
        public virtual AsymmetricPrivateKey GetPrivateKey(bool silent)
        {
            ThrowIfDisposed();
            byte[] blob = DoGetPrivateKey();

            return KeyConverter.GetPrivateKeyInfo(blob);
        }

        public virtual CspParameters GetProviderInfo()
        {
            ThrowIfDisposed();

            return null;
        }

        /// <summary>
        /// Shared by both public-key import paths; marks the instance as public-only and drops any
        /// stored private blob.
        /// </summary>
        protected void FromCngPublicKeyBlob(byte[] publicKey)
        {
            DoFromPublicKey(publicKey);
            HasPublicKey = true;
            HasPrivateKey = false;
            RawKey = null;
        }

        /// <summary>
        /// Signs an already computed hash. A private key is required: if none is loaded, one is
        /// generated, and a public-only instance throws InvalidOperationException.
        /// </summary>
        protected virtual byte[] DoSignHash(byte[] hash, SignVerifyParameters signVerifyParameters)
        {
            if (hash == null)
                throw new ArgumentNullException(nameof(hash));
            if (signVerifyParameters == null)
                throw new ArgumentNullException(nameof(signVerifyParameters));

            EnsurePrivateKeyPresent();

            byte[] signature;
            // The wrapper owns the native padding structure, which must stay alive across both
            // BCryptSignHash calls and is freed on leaving the block.
            using (var paddingInfoWrapper = getSignVerifyPaddingInfo(signVerifyParameters))
            {
                // First call passes a null output buffer so CNG reports only the signature length
                // in cbResult.
                int cbResult;
                ThrowIfError(
                    BCryptSignHash(
                        _key,
                        paddingInfoWrapper.PaddingInfoPtr,
                        hash,
                        hash.Length,
                        null,
                        0,
                        out cbResult,
                        paddingInfoWrapper.Flags));

                signature = new byte[cbResult];

                // Second call fills the buffer that was sized by the first call.
                ThrowIfError(
                    BCryptSignHash(
                        _key,
                        paddingInfoWrapper.PaddingInfoPtr,
                        hash,
                        hash.Length,
                        signature,
                        signature.Length,
                        out cbResult,
                        paddingInfoWrapper.Flags));
            }

            return signature;
        }

        /// <summary>
        /// Returns false rather than throwing for a bad signature or for parameters CNG rejects;
        /// other non-success statuses go to ThrowIfError.
        /// </summary>
        protected virtual bool DoVerifyHash(
            byte[] hash,
            byte[] signature,
            SignVerifyParameters signVerifyParameters)
        {
            if (hash == null)
                throw new ArgumentNullException(nameof(hash));
            if (signature == null)
                throw new ArgumentNullException(nameof(signature));
            if (signVerifyParameters == null)
                throw new ArgumentNullException(nameof(signVerifyParameters));

            // Key is mandatory
            TryGenerateKey();

            bool isVerified;
            using (var paddingInfoWrapper = getSignVerifyPaddingInfo(signVerifyParameters))
            {
                uint result = BCryptVerifySignature(
                    _key,
                    paddingInfoWrapper.PaddingInfoPtr,
                    hash,
                    hash.Length,
                    signature,
                    signature.Length,
                    paddingInfoWrapper.Flags);
                switch (result)
                {
                    case STATUS_SUCCESS:
                        isVerified = true;
                        break;
                    case STATUS_INVALID_SIGNATURE:
                        isVerified = false;
                        break;
                    // An invalid-parameter status, which CNG can return for a signature of the
                    // wrong length, counts as a failed verification.
                    case STATUS_INVALID_PARAMETER:
                        isVerified = false;
                        break;
                    default:
                        ThrowIfError(result);
                        isVerified = true;
                        break;
                }
            }

            return isVerified;
        }

        protected virtual byte[] DoGetPrivateKey() => exportRawPrivateKey();

        /// <summary>
        /// Two-call export: the first call obtains the blob size `cb`, the second fills a buffer of
        /// exactly that size using the descriptor's public blob type.
        /// </summary>
        protected virtual byte[] DoGetPublicKey()
        {
            int cb;

            // Key is mandatory
            TryGenerateKey();

            ThrowIfError(BCryptExportKey(_key, _unusedSafeKeyHandle, getExportPublicBlobId(), null, 0, out cb, 0));

            byte[] blob = new byte[cb];

            ThrowIfError(BCryptExportKey(_key, _unusedSafeKeyHandle, getExportPublicBlobId(), blob, cb, out cb, 0));

            return blob;
        }

        /// <summary>
        /// Only the native handle is released, and only on explicit disposal; the finalizer path
        /// (`disposing` false) does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
                return;

            _key?.Dispose();
        }

        /// <summary>
        /// Creates a pair of KeySize bits. The `OnBeforeFinalizeKeyPair` hook runs between
        /// generation and finalization, the only point where CNG accepts property changes on the
        /// new key; the key is unusable until finalized.
        /// </summary>
        protected virtual void DoGenerateKey(object generateKeyContext = null)
        {
            int keyLengthInBits = KeySize;
            ThrowIfError(BCryptGenerateKeyPair((AlgorithmHandle)_algorithmDescriptor.AlgorithmHandle, out _key, keyLengthInBits, 0));

            OnBeforeFinalizeKeyPair(_key, generateKeyContext);

            ThrowIfError(BCryptFinalizeKeyPair(_key, 0));

            setPrivatePublicPresent();
        }

        /// <summary>
        /// No-op by default; derived classes override it to set key properties before
        /// BCryptFinalizeKeyPair.
        /// </summary>
        protected virtual void OnBeforeFinalizeKeyPair(BCryptHandle key, object generateKeyContext)
        {
        }

        /// <summary>
        /// Pairs this instance's private key with the other party's public key for derivation. The
        /// peer key is imported through a temporary instance of the same algorithm built from the
        /// descriptor.
        /// </summary>
        protected virtual KeyMaterialDeriver DoGetKeyMaterialDeriver(byte[] otherRawPublicKey)
        {
            if (otherRawPublicKey == null)
                throw new ArgumentNullException(nameof(otherRawPublicKey));

            EnsurePrivateKeyPresent();

            byte[] otherCngPublicKey = ConvertOtherPartyRawPublicKeyToCngPublicKeyBlob(otherRawPublicKey);

            BCryptAsymmetricAlgorithmBase verificationKey = AlgorithmDescriptor.CreateAlgorithm();
            try
            {
                verificationKey.FromPublicKey(otherCngPublicKey);
                // The handle is detached from the temporary instance so that its Dispose in the
                // finally block does not release it; the deriver receives it together with this
                // instance's `_key`.
                BCryptHandle key = verificationKey._key;
                verificationKey._key = null; // prevents disposal
                return new CngKeyMaterialDeriver(_key, key);
            }
            finally
            {
                verificationKey.Dispose();
            }
        }

        /// <summary>
        /// An empty input returns an empty array without calling CNG; otherwise the work is shared
        /// with DoDecrypt and differs only in the native function passed.
        /// </summary>
        protected virtual byte[] DoEncrypt(byte[] rgb, PaddingInfo paddingInfo)
        {
            if (rgb == null)
                throw new ArgumentNullException(nameof(rgb));

            if (rgb.Length == 0)
                return new byte[0];

            var cryptFunc = new CryptFunction(BCryptEncrypt);
            return encryptDecryptCommon(rgb, paddingInfo, cryptFunc);
        }

        protected byte[] DoDecrypt(byte[] rgb, PaddingInfo paddingInfo)
        {
            if (rgb == null)
                throw new ArgumentNullException(nameof(rgb));

            if (rgb.Length == 0)
                return new byte[0];

            var cryptFunc = new CryptFunction(BCryptDecrypt);
            return encryptDecryptCommon(rgb, paddingInfo, cryptFunc);
        }

        /// <summary>
        /// Imports using the descriptor's private blob type and stores the resulting handle
        /// directly in `_key`; callers update the presence flags.
        /// </summary>
        protected virtual void DoFromPrivateKey(byte[] privateKey) => ThrowIfError(
            BCryptImportKeyPair(
                (AlgorithmHandle)_algorithmDescriptor.AlgorithmHandle,
                _unusedSafeKeyHandle,
                getImportPrivateBlobId(),
                out _key,
                privateKey,
                privateKey.Length,
                0));

        /// <summary>
        /// Runs a two-call encrypt or decrypt. OAEP passes a native structure holding the hash and
        /// label; any other mode uses a null pointer and PKCS#1 flags.
        /// </summary>
        private byte[] encryptDecryptCommon(
            byte[] rgb,
            PaddingInfo paddingInfo,
            CryptFunction cryptFunc)
        {
            byte[] outputBuffer;

            // SHA-224 is rejected here before the padding mode is inspected, so it fails for
            // PKCS#1 input as well as for OAEP.
            HashingAlgorithmId hashAlgorithmId = paddingInfo.HashAlgorithm;
            switch (hashAlgorithmId)
            {
                case HashingAlgorithmId.SHA224:
                    throw new CryptographicException(
                        "RSA/OAEP with SHA-224 is not supported for this key.");
            }

            bool usePaddingInfo = paddingInfo.PaddingMode == EncryptionPadding.Oaep;
            HashInfoMarshaler paddingInfoDisposable;
            if (usePaddingInfo)
            {
                // The native OAEP structure takes a single hash, so a mask-generation hash that
                // differs from the main hash cannot be expressed and is rejected.
                if (paddingInfo.MaskGenHashAlgorithm != paddingInfo.HashAlgorithm)
                {
                    throw new CryptographicException(
                        "RSA/OAEP with mismatched hash algorithms is not supported for this key.");
                }

                var paddingInfoWrapper = new HashInfoMarshaler(
                    paddingInfo.HashAlgorithm,
                    paddingInfo.Label);
                paddingInfoDisposable = paddingInfoWrapper;
            }
            else
            {
                paddingInfoDisposable = null;
            }

            // `using` accepts a null resource, so the PKCS#1 path (paddingInfoDisposable null)
            // disposes nothing here.
            using (paddingInfoDisposable)
            {
                SafeNativeHandle paddingInfoPtr = paddingInfoDisposable != null
                    ? (SafeNativeHandle)paddingInfoDisposable
                    : new SafeNativeHandle(IntPtr.Zero);
                uint flags = usePaddingInfo
                    ? BCRYPT_PAD_OAEP
                    : BCRYPT_PAD_PKCS1;
                // Sizing call with a null output buffer; cbResult receives the needed output
                // length.
                ThrowIfError(cryptFunc(_key, rgb, rgb.Length, paddingInfoPtr, null, 0, null, 0, out int cbResult, flags));
                outputBuffer = new byte[cbResult];
                ThrowIfError(cryptFunc(
                    _key,
                    rgb,
                    rgb.Length,
                    paddingInfoPtr,
                    null,
                    0,
                    outputBuffer,
                    outputBuffer.Length,
                    out cbResult,
                    flags));
            }

            return outputBuffer;
        }

        /// <summary>
        /// Imports a public CNG blob into `_key`; called only through FromCngPublicKeyBlob, which
        /// sets the flags afterwards.
        /// </summary>
        protected virtual void DoFromPublicKey(byte[] publicKey) => ThrowIfError(BCryptImportKeyPair(
            (AlgorithmHandle)_algorithmDescriptor.AlgorithmHandle,
            _unusedSafeKeyHandle,
            getImportPublicBlobId(),
            out _key,
            publicKey,
            publicKey.Length,
            0));

        /// <summary>
        /// Returns at once when a private key is loaded. If no key exists, a pair is generated,
        /// which sets both flags; if only a public key was imported, TryGenerateKey does nothing
        /// and the check below throws.
        /// </summary>
        protected virtual void EnsurePrivateKeyPresent()
        {
            if (IsKeyCreated() && HasPrivateKey)
                return;

            TryGenerateKey();

            if (!HasPrivateKey)
                throw new InvalidOperationException("Private key not available.");
        }

        /// <summary>
        /// Lazy key creation: nothing happens if either flag is set, so an imported public key is
        /// never replaced by a generated pair.
        /// </summary>
        protected virtual void TryGenerateKey()
        {
            ThrowIfDisposed();

            if (IsKeyCreated())
                return;

            DoGenerateKey();
        }

        /// <summary>
        /// True when either half of a key is present; this is the test every import uses to refuse
        /// a second key.
        /// </summary>
        protected virtual bool IsKeyCreated()
        {
            ThrowIfDisposed();

            if (HasPublicKey)
                return true;

            return HasPrivateKey;
        }

        protected virtual void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
        }

        /// <summary>
        /// The current FIPS-only setting is part of the cache key, so changing it at run time
        /// yields a separately cached answer.
        /// </summary>
        internal static AlgorithmSupportResult IsSupported(string name)
        {
            var algorithmSupportedParams = new AlgorithmSupportedParams(name, CryptoSettings.UseFipsAlgorithmsOnly);

            return _isSupportedFunc(algorithmSupportedParams);
        }

        internal static bool IsRawSharedSecretSupported() => _isRawSharedSecretSupported.Value;

        internal static bool IsExtendedMasterSecretSupported() => _isExtendedMasterSecretSupported.Value;

        protected static void ThrowKeyPresent() => throw new InvalidOperationException("Key already present.");

        private string getExportPrivateBlobId() => AlgorithmDescriptor.KeyInfo.ExportBCryptPrivateKeyBlobId;

        private string getImportPrivateBlobId() => AlgorithmDescriptor.KeyInfo.ImportBCryptPrivateKeyBlobId;

        /// <summary>
        /// Used after generation and after a private import, where CNG holds both halves.
        /// </summary>
        private void setPrivatePublicPresent()
        {
            HasPublicKey = true;
            HasPrivateKey = true;
        }

        private string getExportPublicBlobId() => AlgorithmDescriptor.KeyInfo.ExportBCryptPublicKeyBlobId;

        private string getImportPublicBlobId() => AlgorithmDescriptor.KeyInfo.ImportBCryptPublicKeyBlobId;

        /// <summary>
        /// Two-call export of the private blob, preceded by the same presence rules as signing:
        /// generate if empty, throw if public-only.
        /// </summary>
        private byte[] exportRawPrivateKey()
        {
            EnsurePrivateKeyPresent();
            int cb;
            ThrowIfError(BCryptExportKey(_key, _unusedSafeKeyHandle, getExportPrivateBlobId(), null, 0, out cb, 0));

            byte[] blob = new byte[cb];

            ThrowIfError(
                BCryptExportKey(_key, _unusedSafeKeyHandle, getExportPrivateBlobId(), blob, cb, out cb, 0));
            return blob;
        }

        /// <summary>
        /// Maps the requested padding to a native structure and flags. Mode None gives a null
        /// pointer and flags 0; PKCS#1 carries only the hash; any other mode is treated as PSS with
        /// hash and salt size.
        /// </summary>
        private SignVerifyPaddingInfo getSignVerifyPaddingInfo(
            SignVerifyParameters signVerifyParameters)
        {
            KeyExchangeStatus paddingMode = signVerifyParameters.Padding;

            switch (paddingMode)
            {
                case KeyExchangeStatus.None:
                    return new SignVerifyPaddingInfo(null, IntPtr.Zero, 0);
            }

            SignatureHashAlgorithm hashAlgorithmId = signVerifyParameters.HashAlgorithm;
            switch (hashAlgorithmId)
            {
                // SHA-224 is rejected for every padded mode, PKCS#1 included, before the
                // PSS-specific checks run.
                case SignatureHashAlgorithm.SHA224:
                    throw new CryptographicException(
                        "RSA/PSS with SHA-224 is not supported for this key.");
            }

            if (signVerifyParameters.Padding == KeyExchangeStatus.Pkcs1)
            {
                var paddingInfo = new SignatureHashMarshaler(signVerifyParameters.HashAlgorithm);
                return new SignVerifyPaddingInfo(paddingInfo, paddingInfo.GetNativePointer(), BCRYPT_PAD_PKCS1);
            }

            // The PSS structure holds one hash, so a different mask-generation hash cannot be
            // passed to CNG and is rejected.
            if (signVerifyParameters.HashAlgorithm != signVerifyParameters.MaskGenHashAlgorithm)
            {
                throw new CryptographicException(
                    "RSA/PSS with mismatched hash algorithms is not supported for this key.");
            }

            var pss = new PssSignatureMarshaler(
                signVerifyParameters.HashAlgorithm,
                signVerifyParameters.SaltSize);
            return new SignVerifyPaddingInfo(pss, pss.GetNativePointer(), BCRYPT_PAD_PSS);
        }

        /// <summary>
        /// Uncached probe behind `_isSupportedFunc`: non-64-bit systems and names with no
        /// descriptor are unsupported, and names starting with "ecdh-" additionally need raw
        /// shared-secret support. For example, "ecdh-sha2-nistp256" without it yields
        /// NotRawSharedSecretTruncateSupported.
        /// </summary>
        private static AlgorithmSupportResult isSupportedInner(
            AlgorithmSupportedParams algorithmSupportedParams)
        {
            if (!CryptoSettings.Is64BitOperatingSystem)
                return AlgorithmSupportResult.NotSupported;

            string algorithmName = algorithmSupportedParams.AlgorithmName;
            if (BCryptAsymmetricAlgorithmDescriptor.TryFindDescriptorByComplexName(
                    algorithmName,
                    false) == null)
                return AlgorithmSupportResult.NotSupported;

            if (algorithmName.StartsWith("ecdh-", StringComparison.Ordinal) && !IsRawSharedSecretSupported())
                return AlgorithmSupportResult.NotRawSharedSecretTruncateSupported;

            return AlgorithmSupportResult.Supported;
        }

        /// <summary>
        /// Probes whether the TRUNCATE derivation works by running it on throwaway keys.
        /// </summary>
        private static bool isRawSharedSecretSupportedInner() => canDeriveKeyMaterial(
            new KeyDerivationParameters { KdfName = "TRUNCATE" });

        /// <summary>
        /// Probes TLS_PRF derivation with the "extended master secret" label, a SHA-256 hash and a
        /// 32-byte seed; success means the platform accepts these parameters.
        /// </summary>
        private static bool isExtendedMasterSecretSupportedInner() => canDeriveKeyMaterial(
            new KeyDerivationParameters
            {
                KdfName = "TLS_PRF",
                ProtocolVersion = 771,
                HashAlgorithm = HashingAlgorithmId.SHA256,
                Label = TextEncodings.AsciiEncoding.GetBytes("extended master secret"),
                Seed = CryptoSettings.InitBytes(32)
            });

        /// <summary>
        /// Performs one real key agreement between two new P-256 ECDH instances and derives with
        /// the given parameters. Only CryptographicException means "not supported"; any other
        /// exception propagates to the caller.
        /// </summary>
        private static bool canDeriveKeyMaterial(KeyDerivationParameters parameters)
        {
            BCryptAsymmetricAlgorithmDescriptor algorithmDescriptor =
                BCryptAsymmetricAlgorithmDescriptor.TryFindDescriptorByComplexName(
                    "ecdh-sha2-nistp256",
                    false);
            if (algorithmDescriptor == null)
                return false;

            try
            {
                using (var algorithm1 = new EcdhBCryptAlgorithm(algorithmDescriptor))
                using (var algorithm2 = new EcdhBCryptAlgorithm(algorithmDescriptor))
                {
                    // Each instance generates its own pair on first use: algorithm2 does so when
                    // its public key is read, and algorithm1 when the deriver needs its private
                    // key.
                    byte[] publicKeyBytes = algorithm2.GetPublicKey().GetPublicKeyBytes();
                    using (var deriver1 = algorithm1.GetKeyMaterialDeriver(publicKeyBytes))
                        deriver1.DeriveKeyMaterial(parameters);
                }

                return true;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null, rather than throwing, when raw secret derivation is unavailable, so
        /// callers must check for null.
        /// </summary>
        protected virtual byte[] DoTryGetSharedSecret(byte[] otherPublicKey)
        {
            if (!IsRawSharedSecretSupported())
                return null;

            using (var deriver = DoGetKeyMaterialDeriver(otherPublicKey))
            {
                var parameters = new KeyDerivationParameters { KdfName = "TRUNCATE" };
                byte[] result = deriver.DeriveKeyMaterial(parameters);
                // The derived bytes are reversed in place before being returned.
                Array.Reverse(result);
                return result;
            }
        }

        /// <summary>
        /// Default for algorithms without key agreement; derived classes that support derivation
        /// override it to turn the peer's raw public key into a CNG blob.
        /// </summary>
        protected virtual byte[] ConvertOtherPartyRawPublicKeyToCngPublicKeyBlob(byte[] rawPublicKey)
        {
            throw new CryptographicException("Key derivation is not supported by this algorithm.");
        }

        /// <summary>
        /// Cache key for `_isSupportedFunc`: two instances are equal when the name (ordinal string
        /// equality) and the FIPS flag match.
        /// </summary>
        private class AlgorithmSupportedParams : IEquatable<AlgorithmSupportedParams>
        {
            public AlgorithmSupportedParams(string algorithmName, bool useFipsAlgorithmsOnly)
            {
                AlgorithmName = algorithmName;
                UseFipsAlgorithmsOnly = useFipsAlgorithmsOnly;
            }

            public string AlgorithmName { get; set; }

            public bool UseFipsAlgorithmsOnly { get; set; }

            public bool Equals(AlgorithmSupportedParams other)
            {
                if (other == null)
                    return false;

                if (ReferenceEquals(this, other))
                    return true;

                return  string.Equals(AlgorithmName, other.AlgorithmName) &&
                        UseFipsAlgorithmsOnly == other.UseFipsAlgorithmsOnly;
            }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;

                if (ReferenceEquals(this, obj))
                    return true;

                if (obj.GetType() != GetType())
                    return false;

                return Equals((AlgorithmSupportedParams) obj);
            }

            /// <summary>
            /// Combines both fields; a null name contributes 0, so the result is then just the hash
            /// of the flag.
            /// </summary>
            public override int GetHashCode() =>
                ((AlgorithmName != null ? AlgorithmName.GetHashCode() : 0) * 397) ^ UseFipsAlgorithmsOnly.GetHashCode();

            /// <summary>
            /// Calls static object.Equals, which handles nulls and then dispatches to the
            /// Equals(object) override, so two null operands compare equal.
            /// </summary>
            public static bool operator ==(AlgorithmSupportedParams left, AlgorithmSupportedParams right) => Equals(left, right);

            public static bool operator !=(AlgorithmSupportedParams left, AlgorithmSupportedParams right) => !Equals(left, right);
        }

        /// <summary>
        /// Ties the native padding pointer to the managed object that owns it, so both sign and
        /// verify can release it with one `using`.
        /// </summary>
        private class SignVerifyPaddingInfo : IDisposable
        {
            public SignVerifyPaddingInfo(IDisposable paddingInfo, IntPtr paddingInfoPtr, uint flags)
            {
                PaddingInfo = paddingInfo;
                PaddingInfoPtr = paddingInfoPtr;
                Flags = flags;
            }

            public uint Flags { get; private set; }

            public IntPtr PaddingInfoPtr { get; private set; }

            private IDisposable PaddingInfo { get; set; }

            /// <summary>
            /// Safe to call more than once: after the first call PaddingInfo is null and later
            /// calls return at once; the pointer is cleared so it no longer refers to freed memory.
            /// </summary>
            public void Dispose()
            {
                IDisposable paddingInfo = PaddingInfo;
                if (paddingInfo == null)
                    return;

                PaddingInfo.Dispose();
                PaddingInfo = null;
                PaddingInfoPtr = IntPtr.Zero;
            }
        }
    }
}
