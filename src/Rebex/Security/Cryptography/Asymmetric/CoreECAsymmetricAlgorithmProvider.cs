/*
 * Maps an algorithm name to an EC key provider backed by the platform's ECDsa or ECDiffieHellman
 * classes. TryGetProvider picks the signing or key-agreement branch from the name prefix and
 * checks that the curve is supported. It then captures that class's key-generation and import
 * functions as delegates. The provider's interface methods turn the stored curve identifier or a
 * key blob into platform curve or parameter structures and hand them to those delegates.
 */
using Rebex.Security.Cryptography.Interfaces;
using System;
using System.Security.Cryptography;

#nullable enable

namespace Rebex.Security.Cryptography.Asymmetric {
    internal class CoreECAsymmetricAlgorithmProvider : IAsymmetricAlgorithmProvider {
        private readonly string _curve;
        /// <summary>
        /// The delegates come from either CoreECDsaAsymmetricAlgorithm or
        /// CoreECDHAsymmetricAlgorithm, so one provider class serves both key types.
        /// </summary>
        private readonly Func<ECCurve, IAsymmetricAlgorithm> _generateKey;
        private readonly Func<ECParameters, IAsymmetricAlgorithm> _createFromParameters;
        private const string ECDsaPrefix = "ecdsa-sha2-";
        private const string ECDHPrefix = "ecdh-sha2-";

        private CoreECAsymmetricAlgorithmProvider(string curve, Func<ECCurve, IAsymmetricAlgorithm> generateKey, Func<ECParameters, IAsymmetricAlgorithm> createFromParameters)
        {
            _curve = curve;
            _generateKey = generateKey;
            _createFromParameters = createFromParameters;
        }

        public static bool IsSupported(string name) => TryGetProvider(name) != null;

        /// <summary>
        /// Returns null rather than throwing in these cases: a null name, platform crypto
        /// unavailable or disabled, an unknown prefix, or a curve the chosen class rejects. Prefix
        /// matching is ordinal, so an upper-case "ECDSA-SHA2-..." name yields null.
        /// </summary>
        public static IAsymmetricAlgorithmProvider? TryGetProvider(string name)
        {
            if (name == null)
                return null;

            if (!ArgumentValidator.IsPlatformCryptoAvailable)
                return null;

            if (ArgumentValidator.IsPlatformCryptoDisabled)
                return null;

            var curve = Algorithms.GetCurveOid(name);

            if (name.StartsWith(ECDsaPrefix, StringComparison.Ordinal))
            {
                if (CoreECDsaAsymmetricAlgorithm.IsSupported(curve))
                    return new CoreECAsymmetricAlgorithmProvider(curve, CoreECDsaAsymmetricAlgorithm.GenerateKey, CoreECDsaAsymmetricAlgorithm.CreateFromParameters);
            }
            else if (name.StartsWith(ECDHPrefix, StringComparison.Ordinal))
            {
                if (CoreECDHAsymmetricAlgorithm.IsSupported(curve))
                    return new CoreECAsymmetricAlgorithmProvider(curve, CoreECDHAsymmetricAlgorithm.GenerateKey, CoreECDHAsymmetricAlgorithm.CreateFromParameters);
            }

            return null;
        }

        IAsymmetricAlgorithm IAsymmetricAlgorithmProvider.GenerateKey()
        {
            var curve = EcKeyHelper.GetECCurve(_curve);

            return _generateKey(curve);
        }

        IAsymmetricAlgorithm IAsymmetricAlgorithmProvider.CreateFromPrivateKey(AsymmetricPrivateKey privateKey)
        {
            // Private and public imports share one path: EcKeyHelper converts either blob into
            // ECParameters, and both go to the same import delegate.
            var parameters = EcKeyHelper.GetECParameters(privateKey.GetBlob());

            return _createFromParameters(parameters);
        }

        IAsymmetricAlgorithm IAsymmetricAlgorithmProvider.CreateFromPublicKey(PublicKeyInfo publicKey)
        {
            var parameters = EcKeyHelper.GetECParameters(publicKey.GetBlob());

            return _createFromParameters(parameters);
        }
    }
}
