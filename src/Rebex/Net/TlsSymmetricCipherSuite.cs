using System;
using Rebex.Net.Tls13;

namespace Rebex.Net
{
    /// <summary>
    /// Represents TLS symmetric cipher suite. It defines main encryption algorithm and message authentication.
    /// </summary>
    /// <inheritdoc cref="ToString" />
    public sealed class TlsSymmetricCipherSuite : IComparable, IEquatable<TlsSymmetricCipherSuite>
    {
        private string _name;

        /// <summary>
        /// These names are upper case to match the form the constructor stores. A lower-case
        /// constant here would never match in ToStandardCipherSuite.
        /// </summary>
        internal const string NAME_TLS_AES_128_GCM_SHA256 = "TLS_AES_128_GCM_SHA256";
        internal const string NAME_TLS_AES_256_GCM_SHA384 = "TLS_AES_256_GCM_SHA384";
        internal const string NAME_TLS_CHACHA20_POLY1305_SHA256 = "TLS_CHACHA20_POLY1305_SHA256";

        /// <summary>
        /// These are assigned only in the static constructor, which runs before any static member
        /// is first used, so the public properties never return null.
        /// </summary>
        private static readonly TlsSymmetricCipherSuite _TLS_AES_128_GCM_SHA256;
        private static readonly TlsSymmetricCipherSuite _TLS_AES_256_GCM_SHA384;
        private static readonly TlsSymmetricCipherSuite _TLS_CHACHA20_POLY1305_SHA256;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="name">String representation used to define cipher suite. Must not be <c>null</c> or zero length.</param>
        public TlsSymmetricCipherSuite(string name)
        {
            // Rejecting null here gives an ArgumentNullException instead of a
            // NullReferenceException from the upper-casing below.
            if (name == null)
                throw new ArgumentNullException(nameof(name));
            if (name.Length == 0)
                throw new ArgumentException("String cannot have zero length.", nameof(name));
            // Upper-casing normalises the input. For example, "tls_aes_128_gcm_sha256" is stored
            // as "TLS_AES_128_GCM_SHA256", so it maps in ToStandardCipherSuite and hashes like the
            // predefined instance.
            Name = name.ToUpperInvariant();
        }

        /// <summary>
        /// Gets a string that represents cipher suite. Useful for creating conditions in <see cref="TlsConnectionOptions.VerifyHandshakeCipherSuite"/>
        /// or <see cref="TlsConnectionOptions.VerifyTrafficCipherSuite"/>.
        /// </summary>
        public string Name
        {
            get { return _name; }
            private set { _name = value; }
        }

        /// <summary>
        /// Only the three known names map to a value. Any other name yields None rather than
        /// throwing.
        /// </summary>
        internal Optional<StandardCipherSuite> ToStandardCipherSuite()
        {
            var temp = Name;
            switch (temp)
            {
                case NAME_TLS_AES_128_GCM_SHA256: return StandardCipherSuite.TLS_AES_128_GCM_SHA256;
                case NAME_TLS_AES_256_GCM_SHA384: return StandardCipherSuite.TLS_AES_256_GCM_SHA384;
                case NAME_TLS_CHACHA20_POLY1305_SHA256: return StandardCipherSuite.TLS_CHACHA20_POLY1305_SHA256;
            }
            return Optional<StandardCipherSuite>.None;
        }

        /// <summary>
        /// Gets hash code of the cipher suite. Intended for internal use only.
        /// </summary>
        public override int GetHashCode() => Name.GetHashCode();

        /// <summary>
        /// Gets a string that represents cipher suite. Useful for creating conditions in <see cref="TlsConnectionOptions.VerifyHandshakeCipherSuite"/>
        /// or <see cref="TlsConnectionOptions.VerifyTrafficCipherSuite"/>. Do not use this function for formatting cipher suite in logs.
        /// See <see cref="TlsConnectionOptions.PrettyPrintTrafficCipherSuite"/>, <see cref="ITlsConnectionInfo.HandshakeCipherSuite"/>
        /// or <see cref="ITlsConnectionInfo.TrafficCipherSuite"/> instead.
        /// </summary>
        public override string ToString() => Name;

        /// <inheritdoc />
        public int CompareTo(object obj)
        {
            // Ordinal comparison of the normalised names agrees with Equals. A null or non-suite
            // argument returns 1, so this instance sorts after it.
            if (obj is TlsSymmetricCipherSuite other && other != null)
                return string.Compare(Name, other.Name, StringComparison.Ordinal);
            return 1;
        }

        /// <inheritdoc />
        public bool Equals(TlsSymmetricCipherSuite other)
        {
            // This uses the overloaded == operator, which resolves through object.Equals. That
            // call returns false for a null operand without calling back into this method.
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;
            // Names are already upper case, so ignoring case changes no result. GetHashCode hashes
            // the same Name, so equal suites keep equal hash codes.
            return string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            if (ReferenceEquals(this, obj))
                return true;
            return (obj is TlsSymmetricCipherSuite) && Equals((TlsSymmetricCipherSuite) obj);
        }

        /// <summary>
        /// Compares two TlsSymmetricCipherSuite instances to determine whether they are equal.
        /// </summary>
        /// <param name="left">The first instance of TlsSymmetricCipherSuite to compare in the operation.</param>
        /// <param name="right">The second instance of TlsSymmetricCipherSuite to compare in the operation.</param>
        /// <returns>If they are considered to be equal returns <c>True</c>; otherwise, <c>False</c></returns>
        public static bool operator ==(TlsSymmetricCipherSuite left, TlsSymmetricCipherSuite right) =>
            Equals(left, right);

        /// <summary>
        /// Compares two TlsSymmetricCipherSuite instances to determine whether they are not equal.
        /// </summary>
        /// <param name="left">The first instance of TlsSymmetricCipherSuite to compare in the operation.</param>
        /// <param name="right">The second instance of TlsSymmetricCipherSuite to compare in the operation.</param>
        /// <returns>If they are not considered to be equal returns <c>True</c>; otherwise, <c>False</c></returns>
        public static bool operator !=(TlsSymmetricCipherSuite left, TlsSymmetricCipherSuite right) =>
            !Equals(left, right);

        /// <summary>Represents <c>TLS_AES_128_GCM_SHA256</c> cipher suite.</summary>
        /// <remarks>Not all symmetric encryption options are enabled in the current edition.</remarks>
        public static TlsSymmetricCipherSuite TLS_AES_128_GCM_SHA256 => _TLS_AES_128_GCM_SHA256;

        /// <summary>Represents <c>TLS_AES_256_GCM_SHA384</c> cipher suite.</summary>
        /// <remarks>Not all symmetric encryption options are enabled in the current edition.</remarks>
        public static TlsSymmetricCipherSuite TLS_AES_256_GCM_SHA384 => _TLS_AES_256_GCM_SHA384;

        /// <summary>Represents <c>TLS_CHACHA20_POLY1305_SHA256</c> cipher suite.</summary>
        /// <remarks>Not all symmetric encryption options are enabled in the current edition.</remarks>
        public static TlsSymmetricCipherSuite TLS_CHACHA20_POLY1305_SHA256 => _TLS_CHACHA20_POLY1305_SHA256;

        /// <summary>
        /// The shared instances are built through the public constructor, so they carry the same
        /// normalised names as user-created suites.
        /// </summary>
        static TlsSymmetricCipherSuite()
        {
            // Supported cipher suites

            _TLS_AES_128_GCM_SHA256 = new TlsSymmetricCipherSuite(NAME_TLS_AES_128_GCM_SHA256);
            _TLS_AES_256_GCM_SHA384 = new TlsSymmetricCipherSuite(NAME_TLS_AES_256_GCM_SHA384);
            _TLS_CHACHA20_POLY1305_SHA256 = new TlsSymmetricCipherSuite(NAME_TLS_CHACHA20_POLY1305_SHA256);
        }
    }
}
