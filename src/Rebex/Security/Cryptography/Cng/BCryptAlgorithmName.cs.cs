/*
 * A value type pairing a CNG base algorithm identifier with an optional specific variant (a curve
 * name), plus a catalogue of predefined instances. When no variant is given, the variant equals
 * the base, and IsGenericAlgorithm reports whether they differ. That result chooses the combined
 * FullAlgorithmName, the null-terminated curve string used when opening a handle, and therefore
 * equality and hashing, which compare only FullAlgorithmName.
 */
using System;

namespace Rebex.Security.Cryptography.Cng {
    internal struct BCryptAlgorithmName : IEquatable<BCryptAlgorithmName> {
        [SensitiveData]
        private string _algorithm;
        [SensitiveData]
        private string _specificAlgorithm;

        public BCryptAlgorithmName(string algorithm, string specializedAlgorithm) {
            // A null or empty base is rejected; nameof(algorithm) goes in as the exception
            // message.
            if (string.IsNullOrEmpty(algorithm)) throw new ArgumentException(nameof(algorithm));

            // Clears every field before assignment, as a struct constructor must leave none
            // unassigned.
            this = default;
            _algorithm = algorithm;
            // An empty or null variant falls back to the base, so ("RSA", "") stores "RSA" twice
            // and IsGenericAlgorithm is false.
            _specificAlgorithm = string.IsNullOrEmpty(specializedAlgorithm) ? algorithm : specializedAlgorithm;
        }

        public BCryptAlgorithmName(string algorithm) : this(algorithm, string.Empty) { }

        public string FullAlgorithmName => makeFullAlgorithmName();

        /// <summary>
        /// Appends a terminating null character for the native wide-string APIs.
        /// </summary>
        public string AlgorithmWin32Name => Algorithm + "\0";

        /// <summary>
        /// For a non-generic name this is just the base with its terminator, e.g. "RSA\0".
        /// </summary>
        public string SpecificAlgorithmWin32Name => IsGenericAlgorithm() ? SpecificAlgorithm + "\0" : AlgorithmWin32Name;

        public string Algorithm => _algorithm;

        public string SpecificAlgorithm => _specificAlgorithm;

        /// <summary>
        /// These names carry the curve inside the base identifier, so they are non-generic and no
        /// curve property gets set for them.
        /// </summary>
        public static BCryptAlgorithmName ECDiffieHellmanP256 { get; } = new BCryptAlgorithmName("ECDH_P256");

        public static BCryptAlgorithmName ECDiffieHellmanP384 { get; } = new BCryptAlgorithmName("ECDH_P384");

        public static BCryptAlgorithmName ECDiffieHellmanP521 { get; } = new BCryptAlgorithmName("ECDH_P521");

        public static BCryptAlgorithmName ECDsaP256 { get; } = new BCryptAlgorithmName("ECDSA_P256");

        public static BCryptAlgorithmName ECDsaP384 { get; } = new BCryptAlgorithmName("ECDSA_P384");

        public static BCryptAlgorithmName ECDsaP521 { get; } = new BCryptAlgorithmName("ECDSA_P521");

        public static BCryptAlgorithmName Sha256 { get; } = new BCryptAlgorithmName("SHA256");

        public static BCryptAlgorithmName Sha384 { get; } = new BCryptAlgorithmName("SHA384");

        public static BCryptAlgorithmName Sha512 { get; } = new BCryptAlgorithmName("SHA512");

        /// <summary>
        /// Base "ECDH" plus a curve makes this generic, so opening a handle for it also sets the
        /// curve property.
        /// </summary>
        public static BCryptAlgorithmName ECDHBrainpoolP256R1 { get; } = new BCryptAlgorithmName("ECDH", "brainpoolP256r1");

        public static BCryptAlgorithmName ECDHBrainpoolP384R1 { get; } = new BCryptAlgorithmName("ECDH", "brainpoolP384r1");

        public static BCryptAlgorithmName ECDHBrainpoolP512R1 { get; } = new BCryptAlgorithmName("ECDH", "brainpoolP512r1");

        public static BCryptAlgorithmName ECDSABrainpoolP256R1 { get; } = new BCryptAlgorithmName("ECDSA", "brainpoolP256r1");

        public static BCryptAlgorithmName ECDSABrainpoolP384R1 { get; } = new BCryptAlgorithmName("ECDSA", "brainpoolP384r1");

        public static BCryptAlgorithmName ECDSABrainpoolP512R1 { get; } = new BCryptAlgorithmName("ECDSA", "brainpoolP512r1");

        /// <summary>
        /// ECDSA algorithm using secP256k1 curve.
        /// </summary>
        public static BCryptAlgorithmName EcdsaSecP256K1 { get; } = new BCryptAlgorithmName("ECDSA", "secP256k1");

        /// <summary>
        /// ECDH algorithm using secP256k1 curve.
        /// </summary>
        public static BCryptAlgorithmName EcdhSecP256K1 { get; } = new BCryptAlgorithmName("ECDH", "secP256k1");

        public static BCryptAlgorithmName EcdsaSecP256R1 { get; } = new BCryptAlgorithmName("ECDSA", "secP256r1");

        public static BCryptAlgorithmName EcdhSecP256R1 { get; } = new BCryptAlgorithmName("ECDH", "secP256r1");

        public static BCryptAlgorithmName EcdsaSecP384R1 { get; } = new BCryptAlgorithmName("ECDSA", "secP384r1");

        public static BCryptAlgorithmName EcdhSecP384R1 { get; } = new BCryptAlgorithmName("ECDH", "secP384r1");

        public static BCryptAlgorithmName EcdsaSecP521R1 { get; } = new BCryptAlgorithmName("ECDSA", "secP521r1");

        public static BCryptAlgorithmName EcdhSecP521R1 { get; } = new BCryptAlgorithmName("ECDH", "secP521r1");

        public static BCryptAlgorithmName Rsa { get; } = new BCryptAlgorithmName("RSA");

        public static BCryptAlgorithmName Dsa { get; } = new BCryptAlgorithmName("DSA");

        public static BCryptAlgorithmName Aes { get; } = new BCryptAlgorithmName("AES");

        /// <summary>
        /// ECDH algorithm using curve25519 curve.
        /// </summary>
        public static BCryptAlgorithmName Ecdh25519 { get; } = new BCryptAlgorithmName("ECDH", "curve25519");

        /// <summary>
        /// ECDsa algorithm using curve25519 curve.
        /// </summary>
        public static BCryptAlgorithmName Ecdsa25519 { get; } = new BCryptAlgorithmName("ECDSA", "curve25519");

        public static BCryptAlgorithmName Dh { get; } = new BCryptAlgorithmName("DH");

        /// <summary>
        /// Two values match when their combined names match, so ("ECDH", "ECDH") equals ("ECDH"),
        /// since both reduce to "ECDH".
        /// </summary>
        public bool Equals(BCryptAlgorithmName other) {
            return string.Equals(FullAlgorithmName, other.FullAlgorithmName);
        }

        public bool IsGenericAlgorithm() {
            // string.Equals(string) is ordinal and case-sensitive, so ("ECDH", "ecdh") would count
            // as generic.
            return !SpecificAlgorithm.Equals(Algorithm);
        }

        public override bool Equals(object obj) {
            if (obj is null) return false;
            // Only a boxed BCryptAlgorithmName passes this exact type check.
            if (obj.GetType() != GetType()) return false;
            return Equals((BCryptAlgorithmName)obj);
        }

        public override int GetHashCode() {
            // The hash comes from the same combined name as Equals, keeping the two consistent.
            return FullAlgorithmName?.GetHashCode() ?? 0;
        }

        public static bool operator ==(BCryptAlgorithmName left, BCryptAlgorithmName right) {
            // This binds to the static object.Equals, which boxes both operands and ends in the
            // Equals(object) override above.
            return Equals(left, right);
        }

        public static bool operator !=(BCryptAlgorithmName left, BCryptAlgorithmName right) {
            return !Equals(left, right);
        }

        private string makeFullAlgorithmName() {
            // For example, ("ECDSA", "secP256k1") becomes "ECDSA-secP256k1", while ("RSA") stays
            // "RSA".
            return IsGenericAlgorithm() ? string.Format("{0}-{1}", Algorithm, SpecificAlgorithm) : Algorithm;
        }
    }
}
