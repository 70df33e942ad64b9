/*
 * Maps a signature scheme name to a Tls12SignatureAlgorithm, or returns None when the name is
 * null, empty or not recognised, so callers never get an exception from parsing.
 */
using System;
using Rebex.Net;

internal static class SignatureAlgorithmParser
{
    public static Optional<Tls12SignatureAlgorithm> FromStringToTls12SignatureAlgorithm(string name)
    {
        if (string.IsNullOrEmpty(name))
            return Optional<Tls12SignatureAlgorithm>.None;

        // Lower-casing with the invariant culture makes the match case-insensitive, so
        // "RSA_PKCS1_SHA256" gives RsaSha256.
        switch (name.ToLowerInvariant())
        {
            // https://www.iana.org/assignments/tls-parameters/tls-parameters.xhtml#tls-parameters-16
            case "rsa_pkcs1_sha256": return Tls12SignatureAlgorithm.RsaSha256;
            case "rsa_pkcs1_sha384": return Tls12SignatureAlgorithm.RsaSha384;
            case "rsa_pkcs1_sha512": return Tls12SignatureAlgorithm.RsaSha512;
            case "ecdsa_secp256r1_sha256": return Tls12SignatureAlgorithm.EcdsaSha256;
            case "ecdsa_secp384r1_sha384": return Tls12SignatureAlgorithm.EcdsaSha384;
            case "ecdsa_secp521r1_sha512": return Tls12SignatureAlgorithm.EcdsaSha512;
            case "ed25519": return Tls12SignatureAlgorithm.Ed25519;
            case "ed448": return Tls12SignatureAlgorithm.Ed448;
            // This option is not allowed in TLS 1.3
            case "rsa_pkcs1_sha1": return Tls12SignatureAlgorithm.RsaSha1;
            case "ecdsa_sha1": return Tls12SignatureAlgorithm.Ecdsa;
            case "dsa_sha1": return Tls12SignatureAlgorithm.Dsa;
            // Unknown names fall through to None rather than to a default algorithm.
            default: return Optional<Tls12SignatureAlgorithm>.None;
        }
    }
}
