/*
 * Translates TLS named groups into the key algorithm and parameters needed to set up a key
 * exchange. Seven elliptic-curve groups map to ECDH with a curve name, and five finite-field
 * groups map to DiffieHellman with a key size in bits. Looking up any other group throws
 * NotSupportedException. A separate filter drops groups that have any HybridMask bit set, without
 * consulting the map.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Rebex.Net.Tls13.CryptoServices;
using Rebex.Security.Cryptography;

/// <summary>
/// Maps TLS named groups to the asymmetric key algorithms used for the key exchange.
/// </summary>
internal static class NamedGroupExtensions {
    public const string UnsupportedGroupMessage = "Named group is not supported ('{0}').";

    /// <summary>
    /// Built once, when the class is first used. The ffdhe key sizes match the numbers in the group
    /// names; for example, ffdhe3072 maps to a 3072-bit DiffieHellman key.
    /// </summary>
    private static readonly Dictionary<NamedGroup2, AsymmetricKeyAlgorithmInfo> _namedGroupToAsymmetricKeyAlgorithmIdMap = new Dictionary<NamedGroup2, AsymmetricKeyAlgorithmInfo>() {
        { NamedGroup2.secp256r1, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.ECDH, new CurveName("secp256r1")) },
        { NamedGroup2.secp384r1, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.ECDH, new CurveName("secp384r1")) },
        { NamedGroup2.secp521r1, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.ECDH, new CurveName("secp521r1")) },
        { NamedGroup2.brainpoolP256r1tls13, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.ECDH, new CurveName("brainpoolp256r1")) },
        { NamedGroup2.brainpoolP384r1tls13, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.ECDH, new CurveName("brainpoolp384r1")) },
        { NamedGroup2.brainpoolP512r1tls13, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.ECDH, new CurveName("brainpoolp512r1")) },
        { NamedGroup2.x25519, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.ECDH, new CurveName("curve25519")) },
        { NamedGroup2.ffdhe2048, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.DiffieHellman, new KeySize2(2048)) },
        { NamedGroup2.ffdhe3072, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.DiffieHellman, new KeySize2(3072)) },
        { NamedGroup2.ffdhe4096, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.DiffieHellman, new KeySize2(4096)) },
        { NamedGroup2.ffdhe6144, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.DiffieHellman, new KeySize2(6144)) },
        { NamedGroup2.ffdhe8192, new AsymmetricKeyAlgorithmInfo(AsymmetricKeyAlgorithmId.DiffieHellman, new KeySize2(8192)) },
    };

    public static AsymmetricKeyAlgorithmInfo ToAsymmetricKeyAlgorithmInfo(this NamedGroup2 namedGroup) {
        if(_namedGroupToAsymmetricKeyAlgorithmIdMap.TryGetValue(namedGroup, out var info)) return info;

        // The message uses the group's key exchange description from TlsHelpers rather than the
        // raw enum value.
        throw new NotSupportedException(StringFormatter.Format(UnsupportedGroupMessage, TlsHelpers.GetKeyExchangeDescription((NamedGroup2?)namedGroup)));
    }

    /// <summary>
    /// The null check runs at call time, but the Where filter is lazy and runs only when the result
    /// is enumerated. A group that passes the filter can still be missing from the map above.
    /// </summary>
    public static IEnumerable<NamedGroup2> FilterSupportedGroups(this IEnumerable<NamedGroup2> namedGroups) {
        if(namedGroups == null) throw new ArgumentNullException(nameof(namedGroups));

        return namedGroups.Where(namedGroup => (namedGroup & NamedGroup2.HybridMask) == 0);
    }
}
