/*
 * Base for elliptic curve keys held by a platform algorithm. Subclasses supply the key as
 * ECParameters, and both key exports turn those parameters into key objects through
 * EcKeyHelper.FromParameters. The curve name is read once, in the constructor, from the public
 * parameters.
 */
using System.Security.Cryptography;

// ReSharper disable once CheckNamespace
namespace Rebex.Security.Cryptography.Asymmetric
{
#pragma warning disable CA1416
    internal abstract class CoreECAsymmetricAlgorithm : DotNetAsymmetricAlgorithm
#pragma warning restore CA1416
    {
        private readonly string _curve;

        protected string Curve => _curve;

        protected CoreECAsymmetricAlgorithm(AsymmetricAlgorithm asymmetric, bool ownsAlgorithm)
            : base(asymmetric, ownsAlgorithm)
        {
            // This calls the abstract GetParameters from the base constructor. A subclass must
            // therefore be able to answer it before its own constructor body has run.
            EcKeyBlob eccPublicKey = EcKeyHelper.FromParameters(GetParameters(false));
            _curve = eccPublicKey.Curve;
        }

        public abstract ECParameters GetParameters(bool includePrivateParameters);

        public override PublicKeyInfo GetPublicKey()
        {
            return new PublicKeyInfo(EcKeyHelper.FromParameters(GetParameters(false)));
        }

        public override AsymmetricPrivateKey GetPrivateKey(bool silent)
        {
            return new AsymmetricPrivateKey(EcKeyHelper.FromParameters(GetParameters(true)), AlgorithmId);
        }
    }
}
