/*
 * Wraps a platform ECDsa so it can sign and verify precomputed hashes through the shared EC
 * algorithm base. Static checks decide which curves are usable, and factories generate, import or
 * adopt a key.
 */
using static Rebex.Security.Cryptography.AsymmetricKeyAlgorithm;
using System.Security.Cryptography;

#nullable enable

namespace Rebex.Security.Cryptography.Asymmetric {
    internal class CoreECDsaAsymmetricAlgorithm : CoreECAsymmetricAlgorithm {
        private static bool _wasBrainpoolChecked;
        private static bool _isBrainpoolSupported;

        /// <summary>
        /// Three fixed curve identifiers are accepted at once. Brainpool curves are probed a single
        /// time by creating an ECDsa on brainpool parameters, and the result, including a failure,
        /// is cached in the static flags. Unlike the ECDH check, platform availability is not
        /// consulted here.
        /// </summary>
        public static bool IsSupported(string curve) {
            if (curve == "1.2.840.10045.3.1.7" || curve == "1.3.132.0.34" || curve == "1.3.132.0.35")
                return true;

            if (curve == "1.3.36.3.3.2.8.1.1.7" || curve == "1.3.36.3.3.2.8.1.1.11" || curve == "1.3.36.3.3.2.8.1.1.13") {
                if (_wasBrainpoolChecked)
                    return _isBrainpoolSupported;

                var ecc = EcKeyHelper.GetBrainpoolParameters();

                try {
                    using var _ = ECDsa.Create(ecc);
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

        /// <summary>
        /// Generated and imported keys are owned by the wrapper. TryCreateFrom lets the caller
        /// choose ownership and returns null for input that is not ECDsa.
        /// </summary>
        public static CoreECDsaAsymmetricAlgorithm GenerateKey(ECCurve curve)
            => new CoreECDsaAsymmetricAlgorithm(ECDsa.Create(curve), true);

        public static CoreECDsaAsymmetricAlgorithm CreateFromParameters(ECParameters parameters)
            => new CoreECDsaAsymmetricAlgorithm(ECDsa.Create(parameters), true);

        public static CoreECDsaAsymmetricAlgorithm? TryCreateFrom(AsymmetricAlgorithm asymmetric, bool ownsAlgorithm)
            => asymmetric is ECDsa ecdsa ? new CoreECDsaAsymmetricAlgorithm(ecdsa, ownsAlgorithm) : null;

        private CoreECDsaAsymmetricAlgorithm(ECDsa inner, bool ownsAlgorithm) : base(inner, ownsAlgorithm) { }

        public override AsymmetricKeyAlgorithmId AlgorithmId => AsymmetricKeyAlgorithmId.ECDsa;

        public override string Name => "ecdsa-sha2-" + Curve;

        /// <summary>
        /// Only the NotApplicable padding scheme is valid, and SignHash and VerifyHash throw
        /// CryptographicException for any other, so callers can test here first.
        /// </summary>
        public override bool IsSupported(SignVerifyParameters signVerifyParameters) 
            => signVerifyParameters.PaddingScheme == KeyExchangeStatus.NotApplicable;

        public override byte[] SignHash(byte[] hash, SignVerifyParameters signVerifyParameters) {
            if (signVerifyParameters.PaddingScheme != KeyExchangeStatus.NotApplicable)
                throw new CryptographicException("Padding scheme is not supported for this algorithm.");

            // The hash is signed as given, so the caller must hash the data beforehand.
            return ((ECDsa)_asymmetric).SignHash(hash);
        }

        public override bool VerifyHash(byte[] hash, byte[] signature, SignVerifyParameters signVerifyParameters) {
            if (signVerifyParameters.PaddingScheme != KeyExchangeStatus.NotApplicable)
                throw new CryptographicException("Padding scheme is not supported for this algorithm.");

            return ((ECDsa)_asymmetric).VerifyHash(hash, signature);
        }

        public override ECParameters GetParameters(bool includePrivateParameters)
            => ((ECDsa)_asymmetric).ExportParameters(includePrivateParameters);
    }
}
