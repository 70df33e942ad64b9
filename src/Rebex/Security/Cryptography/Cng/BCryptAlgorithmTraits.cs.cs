/*
 * A mutable description of an asymmetric algorithm, given as an id plus either a curve name or a
 * key size. It validates itself and builds a lowercase composite name, caching that name after the
 * first valid build.
 */
using System;

namespace Rebex.Security.Cryptography.Cng {
    internal class BCryptAlgorithmTraits {
        private string _algName;

        public BCryptAlgorithmTraits() {
            Curve = string.Empty;
            KeySizeInBits = null;
            _algName = null;
        }

        public AsymmetricKeyAlgorithmId AlgorithmId { get; set; }

        public string Curve { get; set; }

        public int? KeySizeInBits { get; set; }

        public bool HasCurve => !string.IsNullOrEmpty(Curve);

        public bool IsInvalid() {
            if (string.IsNullOrEmpty(Curve)) {
                // Without a curve, the traits are valid only with a positive key size; any
                // non-empty curve makes them valid regardless of size.
                return !KeySizeInBits.HasValue || KeySizeInBits <= 0;
            }

            return false;
        }

        public override string ToString() {
            return $"{nameof(AlgorithmId)}: {AlgorithmId}, {nameof(Curve)}: {Curve}, {nameof(KeySizeInBits)}: {KeySizeInBits}";
        }

        public string GenerateComplexName() {
            // Invalid traits return an empty string and leave the cache unset.
            if (IsInvalid()) return string.Empty;
            // The cached name is not reset when properties change later, so it reflects the values
            // at the first valid call.
            if (_algName is object) return _algName;
            // Only the id is lowercased: an id printing "Ecdsa" with Curve "nistP256" gives
            // "ecdsa-sha2-nistP256", and an id "Rsa" with 2048 bits gives "rsa2048".
            _algName = HasCurve ? (AlgorithmId.ToString().ToLowerInvariant() + "-" + "sha2" + "-" + Curve) : (AlgorithmId.ToString().ToLowerInvariant() + KeySizeInBits);

            return _algName;
        }
    }
}
