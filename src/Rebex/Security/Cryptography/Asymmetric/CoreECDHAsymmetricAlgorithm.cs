/*
 * Wraps a platform ECDiffieHellman for key agreement and offers two ways to turn an agreement with
 * a peer's raw public key into key material. When reflection finds a method on the platform object
 * that returns the raw shared secret, that secret goes to a HashKeyMaterialDeriver. Otherwise the
 * nested deriver calls the platform's own hash, HMAC or TLS derivation. Static checks decide which
 * curves are usable, and every factory path ends in the private TryCreateFrom, which looks up the
 * reflected method once per instance.
 */
using static Rebex.Security.Cryptography.AsymmetricKeyAlgorithm;
using Rebex.Security.Cryptography.Interfaces;
using System;
using System.Reflection;
using System.Security.Cryptography;

namespace Rebex.Security.Cryptography.Asymmetric {
    internal class CoreECDHAsymmetricAlgorithm : CoreECAsymmetricAlgorithm, ISharedSecretProvider, IKeyAgreementFactory {
        /// <summary>
        /// Pairs our key with the peer's public key; this class disposes only the peer key itself.
        /// </summary>
        private class CoreECDHKeyMaterialDeriver : KeyMaterialDeriver {
            private readonly ECDiffieHellman _dh;
            private readonly ECDiffieHellmanPublicKey _otherPublicKey;

            public CoreECDHKeyMaterialDeriver(ECDiffieHellman dh, ECDiffieHellmanPublicKey otherPublicKey) {
                if (dh == null)
                    throw new ArgumentNullException(nameof(dh));
                if (otherPublicKey == null)
                    throw new ArgumentNullException(nameof(otherPublicKey));
                _dh = dh;
                _otherPublicKey = otherPublicKey;
            }

            public override byte[] DeriveKeyMaterial(KeyDerivationParameters parameters) {
                if (parameters == null)
                    throw new ArgumentNullException(nameof(parameters));

                // The function name selects the platform call, and the hash name is built from the
                // text of HashAlgorithm. Prepend and append bytes pass through unchanged. Any
                // other function name throws NotSupportedException.
                switch (parameters.KeyDerivationFunction) {
                    case "HASH":
                        return _dh.DeriveKeyFromHash(_otherPublicKey, new HashAlgorithmName(parameters.HashAlgorithm.ToString()), parameters.SecretPrepend, parameters.SecretAppend);
                    case "HMAC":
                        return _dh.DeriveKeyFromHmac(_otherPublicKey, new HashAlgorithmName(parameters.HashAlgorithm.ToString()), parameters.HmacKey, parameters.SecretPrepend, parameters.SecretAppend);
                    case "TLS_PRF":
                        // TLS derivation accepts only a TlsVersion of 0x0302 or 0; any other value
                        // throws.
                        if (parameters.TlsVersion != 0x0302 && parameters.TlsVersion != 0)
                            throw new NotSupportedException("Key derivation function not supported.");
                        return _dh.DeriveKeyTls(_otherPublicKey, parameters.TlsLabel, parameters.TlsSeed);
                    default: throw new NotSupportedException("Key derivation function not supported.");
                }
            }

            internal override void Dispose(bool disposing) {
                base.Dispose(disposing);

                if (disposing) {
                    _otherPublicKey.Dispose();
                }
            }
        }

        /// <summary>
        /// ExecutionAndPublication makes the probe run at most once per process, even when the
        /// first calls arrive concurrently.
        /// </summary>
        private static readonly Lazy<bool> _isRawSharedSecretSupported;
        private readonly MethodInfo? _deriveSecretAgreementMethod;

        static CoreECDHAsymmetricAlgorithm() {
            _isRawSharedSecretSupported = new Lazy<bool>(IsRawSharedSecretSupportedInner, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }

        public static bool IsRawSharedSecretSupported() => _isRawSharedSecretSupported.Value;

        /// <summary>
        /// Probes by generating a throwaway key on "nistp256" and checking whether reflection found
        /// a raw-secret method. GenerateKey turns creation failures into CryptographicException,
        /// which is read here as unsupported.
        /// </summary>
        private static bool IsRawSharedSecretSupportedInner() {
            try {
                using var algorithm = GenerateKey(EcKeyHelper.GetECCurve("nistp256"));

                return algorithm._deriveSecretAgreementMethod != null;
            }
            catch (CryptographicException) {
                return false;
            }
        }

        /// <summary>
        /// Caches the brainpool probe result. Because the checked flag is set in finally, a failed
        /// probe is also remembered, leaving _isBrainpoolSupported false.
        /// </summary>
        private static bool _wasBrainpoolChecked;
        private static bool _isBrainpoolSupported;

        public static bool IsSupported(string curve) {
            if (!ArgumentValidator.IsPlatformCryptoAvailable)
                return false;

            // These three curve identifiers are accepted without probing.
            if (curve == "1.2.840.10045.3.1.7" || curve == "1.3.132.0.34" || curve == "1.3.132.0.35")
                return true;

            if (curve == "1.3.36.3.3.2.8.1.1.7" || curve == "1.3.36.3.3.2.8.1.1.11" || curve == "1.3.36.3.3.2.8.1.1.13") {
                if (_wasBrainpoolChecked)
                    return _isBrainpoolSupported;

                // When brainpool use is restricted, the negative answer is cached without trying
                // to create a key.
                if (ArgumentValidator.IsBrainpoolRestricted) {
                    _isBrainpoolSupported = false;
                    _wasBrainpoolChecked = true;
                    return false;
                }

                var ecc = EcKeyHelper.GetBrainpoolParameters();

                try {
                    using var _ = ECDiffieHellman.Create(ecc);
                    _isBrainpoolSupported = true;
                    return true;
                }
                catch {
                    return false;
                }
                finally {
                    _wasBrainpoolChecked = true;
                }
            }

            return false;
        }

        public static CoreECDHAsymmetricAlgorithm TryCreateFrom(AsymmetricAlgorithm asymmetric, bool ownsAlgorithm)
            => TryCreateFrom(asymmetric, failOnError: false, ownsAlgorithm: false);

        /// <summary>
        /// Accepts any object, but only an ECDiffieHellman passes. For any other type it returns
        /// null when failOnError is false and throws CryptographicException otherwise.
        /// </summary>
        private static CoreECDHAsymmetricAlgorithm TryCreateFrom(object asymmetric, bool failOnError, bool ownsAlgorithm) {
            if (!(asymmetric is ECDiffieHellman ecdh)) {
                if (failOnError)
                    throw new CryptographicException("ECDiffieHellman algorithm expected.");
                return null;
            }

            // On runtime major version 7, a non-public _wrapped field holding an ECDiffieHellman
            // replaces the instance. The reflection below then inspects the inner type, and later
            // calls go to that inner object.
            if (Environment.Version.Major == 7) {
                var wrappedField = ecdh.GetType().GetField("_wrapped", BindingFlags.NonPublic | BindingFlags.Instance);
                if (wrappedField != null) {
                    if (wrappedField.GetValue(ecdh) is ECDiffieHellman inner)
                        ecdh = inner;
                }
            }

            MethodInfo? deriveSecretAgreementMethod;

            // Version 8 or later looks for a public
            // DeriveRawSecretAgreement(ECDiffieHellmanPublicKey). Earlier versions look for a
            // non-public DeriveSecretAgreement taking a public key and an IncrementalHash.
            if (Environment.Version.Major >= 8)
                deriveSecretAgreementMethod = ecdh.GetType().GetMethod("DeriveRawSecretAgreement",
                    BindingFlags.Instance | BindingFlags.Public,
                    null, new[] { typeof(ECDiffieHellmanPublicKey) }, null);
            else
                deriveSecretAgreementMethod = ecdh.GetType().GetMethod("DeriveSecretAgreement",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    null, new[] { typeof(ECDiffieHellmanPublicKey), typeof(IncrementalHash) }, null);

            // A method that does not return byte[] is discarded, so the byte[] cast of the invoke
            // result in TryGetSharedSecret can rely on this check.
            if (deriveSecretAgreementMethod != null) {
                if (deriveSecretAgreementMethod.ReturnType != typeof(byte[]))
                    deriveSecretAgreementMethod = null;
            }

            return new CoreECDHAsymmetricAlgorithm(ecdh, deriveSecretAgreementMethod, ownsAlgorithm);
        }

        /// <summary>
        /// Platform creation errors of any type are rethrown as CryptographicException, and the new
        /// wrapper owns the platform object.
        /// </summary>
        public static CoreECDHAsymmetricAlgorithm GenerateKey(ECCurve curve) {
            object ecdh;

            try {
                ecdh = ECDiffieHellman.Create(curve);
            }
            catch (Exception e) {
                throw new CryptographicException("Unable to generate key.", e);
            }

            return TryCreateFrom(ecdh, failOnError: true, ownsAlgorithm: true);
        }

        public static CoreECDHAsymmetricAlgorithm CreateFromParameters(ECParameters parameters) {
            object ecdh;
            
            try {
                ecdh = ECDiffieHellman.Create(parameters);
            } catch (Exception e) {
                throw new CryptographicException("Unable to generate key.", e);
            }

            return TryCreateFrom(ecdh, failOnError: true, ownsAlgorithm: true);
        }

        /// <summary>
        /// Parses the peer's raw point and sets the curve to our own, so the peer key is built on
        /// the same curve, then imports it as a public-only key.
        /// </summary>
        private static CoreECDHAsymmetricAlgorithm CreateFromRawPublicKey(string curve, byte[] rawPublicKey) {
            var parameters = EcKeyHelper.ParsePublicKey(rawPublicKey) with {
                Curve = curve
            };
            return CreateFromParameters(EcKeyHelper.GetECParameters(parameters));
        }

        private CoreECDHAsymmetricAlgorithm(ECDiffieHellman inner, MethodInfo? deriveSecretAgreementMethod, bool ownsAlgorithm) : base(inner, ownsAlgorithm)
            => _deriveSecretAgreementMethod = deriveSecretAgreementMethod;

        public override AsymmetricKeyAlgorithmId AlgorithmId => AsymmetricKeyAlgorithmId.ECDH;

        public override string Name => "ecdh-sha2-" + Curve;

        /// <summary>
        /// Prefers the raw secret, passed with the default hashing algorithm for this Name. Without
        /// a raw secret it falls back to the platform-derivation deriver built from our
        /// ECDiffieHellman and the peer's public key.
        /// </summary>
        public KeyMaterialDeriver GetKeyMaterialDeriver(byte[] otherRawPublicKey) {
            var sharedSecret = TryGetSharedSecret(otherRawPublicKey);

            if (sharedSecret != null)
                return new HashKeyMaterialDeriver(sharedSecret, Algorithms.GetDefaultHashingAlgorithmId(Name));

            using var other = CreateFromRawPublicKey(Curve, otherRawPublicKey);
            var publicKey = ((ECDiffieHellman)other._asymmetric).PublicKey;
            return new CoreECDHKeyMaterialDeriver((ECDiffieHellman)_asymmetric, publicKey);
        }

        /// <summary>
        /// Returns null instead of throwing when no raw-secret method was found, the peer has no
        /// public key, or the reflected call throws. Import errors from CreateFromRawPublicKey are
        /// not caught here.
        /// </summary>
        public byte[]? TryGetSharedSecret(byte[] otherRawPublicKey) {
            if (_deriveSecretAgreementMethod == null)
                return null;

            using var other = CreateFromRawPublicKey(Curve, otherRawPublicKey);
            var publicKey = ((ECDiffieHellman)other._asymmetric).PublicKey;

            if (publicKey == null)
                return null;

            object? sharedSecret;

            try {
                // The pre-8 method takes a second IncrementalHash argument, which is passed as
                // null.
                if (Environment.Version.Major >= 8)
                    sharedSecret = _deriveSecretAgreementMethod.Invoke(_asymmetric, new object[] { publicKey });
                else
                    sharedSecret = _deriveSecretAgreementMethod.Invoke(_asymmetric, new object?[] { publicKey, null });
            }
            catch (TargetInvocationException) {
                return null;
            }

            return (byte[]?)sharedSecret;
        }

        /// <summary>
        /// Export failures of any kind surface as CryptographicException.
        /// </summary>
        public override ECParameters GetParameters(bool includePrivateParameters) {
            try {
                return ((ECDiffieHellman)_asymmetric).ExportParameters(includePrivateParameters);
            }
            catch (Exception e) {
                throw new CryptographicException("Unable to export parameters.", e);
            }
        }
    }
}
