/*
 * Models a named TLS signature scheme that may carry a TLS 1.2 algorithm code, a TLS 1.3 scheme
 * value, or both, and records whether the crypto library in use can handle it. Twenty shared
 * instances are built in the static constructor. Every constructor stores the two forms and then
 * runs CheckAlgorithmAvailability, which sets IsKeySupported from the TLS 1.3 form,
 * IsHashSupported from the TLS 1.2 form and IsDsa from the TLS 1.2 code. InitializeAll reruns
 * those checks on the shared instances, and EnumerateAll lazily yields the shared instances whose
 * IsKeySupported flag is set. Equality and hashing use only the name, compared ordinally and
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// Represents a signature scheme.
///
/// Creating an instance checks whether the key algorithm and the hash algorithm
/// required by the scheme are supported.
/// </summary>
public sealed class SignatureScheme2 : IEquatable<SignatureScheme2>
{
    /// <summary>
    /// The twenty shared instances are assigned only in the static constructor and handed out
    /// unchanged by the static properties below. Their support flags can still change later,
    /// because InitializeAll recomputes them in place.
    /// </summary>
    private static readonly SignatureScheme2 rsaPkcs1Sha256;

    private static readonly SignatureScheme2 rsaPkcs1Sha384;

    private static readonly SignatureScheme2 rsaPkcs1Sha512;

    private static readonly SignatureScheme2 ecdsaSecp256r1Sha256;

    private static readonly SignatureScheme2 ecdsaSecp384r1Sha384;

    private static readonly SignatureScheme2 ecdsaSecp521r1Sha512;

    private static readonly SignatureScheme2 rsaPssRsaeSha256;

    private static readonly SignatureScheme2 rsaPssRsaeSha384;

    private static readonly SignatureScheme2 rsaPssRsaeSha512;

    private static readonly SignatureScheme2 ed25519;

    private static readonly SignatureScheme2 ed448;

    private static readonly SignatureScheme2 rsaPssPssSha256;

    private static readonly SignatureScheme2 rsaPssPssSha384;

    private static readonly SignatureScheme2 rsaPssPssSha512;

    /// <summary>
    /// The SHA-1 and DSA instances sit among the other shared instances. Of them, dsaSha1 is built
    /// with an empty TLS 1.3 form, so CheckKeySupport reports false for it.
    /// </summary>
    private static readonly SignatureScheme2 rsaPkcs1Sha1;

    private static readonly SignatureScheme2 dsaSha1;

    private static readonly SignatureScheme2 ecdsaSha1;

    private static readonly SignatureScheme2 ecdsaBrainpoolP256r1TlS13Sha256;

    private static readonly SignatureScheme2 ecdsaBrainpoolP384r1TlS13Sha384;

    private static readonly SignatureScheme2 ecdsaBrainpoolP512r1TlS13Sha512;

    /// <summary>
    /// Gets the name of this signature scheme.
    /// </summary>
    public string Name { get; private set; }

    /// <summary>
    /// Determines whether the key algorithm (and curve, where one is required) of the TLS 1.3 form
    /// of this scheme is supported.
    /// </summary>
    public bool IsKeySupported { get; private set; }

    /// <summary>
    /// Determines whether the hash algorithm of the TLS 1.2 form of this scheme is supported.
    /// </summary>
    public bool IsHashSupported { get; private set; }

    /// <summary>
    /// Set by CheckDsa from the low byte of the TLS 1.2 code. It stays false when the scheme has no
    /// TLS 1.2 form, as the rsa_pss_* and brainpool instances do.
    /// </summary>
    internal bool IsDsa { get; private set; }

    /// <summary>
    /// Empty for schemes that exist only in TLS 1.2, such as dsa_sha1. When it is empty,
    /// IsKeySupported and CanUseTls13 both come out false.
    /// </summary>
    internal Optional<SignatureScheme3> Tls13SignatureScheme { get; private set; }

    /// <summary>
    /// Empty for schemes that exist only in TLS 1.3, such as the rsa_pss_* and brainpool ones. When
    /// it is empty, IsHashSupported and IsDsa both come out false.
    /// </summary>
    internal Optional<Tls12SignatureAlgorithm> Tls12SignatureScheme { get; private set; }

    /// <summary>
    /// Represents rsa_pkcs1_sha256
    /// </summary>
    public static SignatureScheme2 RsaPkcs1Sha256
    {
        get { return rsaPkcs1Sha256; }
    }

    /// <summary>
    /// Represents rsa_pkcs1_sha384
    /// </summary>
    public static SignatureScheme2 RsaPkcs1Sha384
    {
        get { return rsaPkcs1Sha384; }
    }

    /// <summary>
    /// Represents rsa_pkcs1_sha512
    /// </summary>
    public static SignatureScheme2 RsaPkcs1Sha512
    {
        get { return rsaPkcs1Sha512; }
    }

    /// <summary>
    /// Represents ecdsa_secp256r1_sha256
    /// </summary>
    public static SignatureScheme2 EcdsaSecp256r1Sha256
    {
        get { return ecdsaSecp256r1Sha256; }
    }

    /// <summary>
    /// Represents ecdsa_secp384r1_sha384
    /// </summary>
    public static SignatureScheme2 EcdsaSecp384r1Sha384
    {
        get { return ecdsaSecp384r1Sha384; }
    }

    /// <summary>
    /// Represents ecdsa_secp521r1_sha512
    /// </summary>
    public static SignatureScheme2 EcdsaSecp521r1Sha512
    {
        get { return ecdsaSecp521r1Sha512; }
    }

    /// <summary>
    /// Represents ecdsa_brainpoolP256r1tls13_sha256
    /// </summary>
    public static SignatureScheme2 EcdsaBrainpoolP256r1Tls13Sha256
    {
        get { return ecdsaBrainpoolP256r1TlS13Sha256; }
    }

    /// <summary>
    /// Represents ecdsa_brainpoolP384r1tls13_sha384
    /// </summary>
    public static SignatureScheme2 EcdsaBrainpoolP384r1Tls13Sha384
    {
        get { return ecdsaBrainpoolP384r1TlS13Sha384; }
    }

    /// <summary>
    /// Represents ecdsa_brainpoolP512r1tls13_sha512
    /// </summary>
    public static SignatureScheme2 EcdsaBrainpoolP512r1Tls13Sha512
    {
        get { return ecdsaBrainpoolP512r1TlS13Sha512; }
    }

    /// <summary>
    /// Represents rsa_pss_rsae_sha256
    /// </summary>
    public static SignatureScheme2 RsaPssRsaeSha256
    {
        get { return rsaPssRsaeSha256; }
    }

    /// <summary>
    /// Represents rsa_pss_rsae_sha384
    /// </summary>
    public static SignatureScheme2 RsaPssRsaeSha384
    {
        get { return rsaPssRsaeSha384; }
    }

    /// <summary>
    /// Represents rsa_pss_rsae_sha512
    /// </summary>
    public static SignatureScheme2 RsaPssRsaeSha512
    {
        get { return rsaPssRsaeSha512; }
    }

    /// <summary>
    /// Represents ed25519
    /// </summary>
    public static SignatureScheme2 Ed25519
    {
        get { return ed25519; }
    }

    /// <summary>
    /// Represents ed448
    /// </summary>
    internal static SignatureScheme2 Ed448
    {
        get { return ed448; }
    }

    /// <summary>
    /// Represents rsa_pss_pss_sha256
    /// </summary>
    internal static SignatureScheme2 RsaPssPssSha256
    {
        get { return rsaPssPssSha256; }
    }

    /// <summary>
    /// Represents rsa_pss_pss_sha384
    /// </summary>
    internal static SignatureScheme2 RsaPssPssSha384
    {
        get { return rsaPssPssSha384; }
    }

    /// <summary>
    /// Represents rsa_pss_pss_sha512
    /// </summary>
    internal static SignatureScheme2 RsaPssPssSha512
    {
        get { return rsaPssPssSha512; }
    }

    /// <summary>
    /// Represents rsa_pkcs1_sha1
    /// </summary>
    public static SignatureScheme2 RsaPkcs1Sha1
    {
        get { return rsaPkcs1Sha1; }
    }

    /// <summary>
    /// Represents ecdsa_sha1
    /// </summary>
    public static SignatureScheme2 EcdsaSha1
    {
        get { return ecdsaSha1; }
    }

    /// <summary>
    /// Represents dsa_sha1
    /// </summary>
    public static SignatureScheme2 DsaSha1
    {
        get { return dsaSha1; }
    }

    /// <summary>
    /// Creates instance of signature scheme
    /// </summary>
    /// <param name="name">name of scheme</param>
    public SignatureScheme2(string name)
        : this(
            name, 
            SignatureAlgorithmParser.FromStringToTls12SignatureAlgorithm(name),
            TlsHelpers.ParseSignatureScheme(name)
        )
    { }

    /// <summary>
    /// Shared by the public constructor and the static constructor. A scheme is accepted when at
    /// least one of the two forms holds a value.
    /// </summary>
    internal SignatureScheme2(string name, Optional<Tls12SignatureAlgorithm> tls12SignatureScheme, Optional<SignatureScheme3> tls13SignatureScheme)
    {
        // Only the case where both forms are empty is rejected. For example, dsa_sha1 has just a
        // TLS 1.2 form and rsa_pss_rsae_sha256 has just a TLS 1.3 form, and both pass this check.
        if (tls12SignatureScheme.IsEmpty && tls13SignatureScheme.IsEmpty)
            throw new ArgumentException("name");

        Name = name;
        Tls12SignatureScheme = tls12SignatureScheme;
        Tls13SignatureScheme = tls13SignatureScheme;
        // The availability checks read Tls12SignatureScheme and Tls13SignatureScheme, so they must
        // run after both are stored. Otherwise every flag would see empty forms and come out
        // false.
        CheckAlgorithmAvailability();
    }

    /// <summary>
    /// Recomputes the three flags from the forms stored at construction. Instances can then reflect
    /// the library's algorithm support as it stands when this is called, instead of as it stood at
    /// type initialization.
    /// </summary>
    internal void Initialize()
    {
        CheckAlgorithmAvailability();
    }

    /// <summary>
    /// The three checks are independent of one another. Each reads only the stored forms and
    /// library state, so their order here does not matter.
    /// </summary>
    private void CheckAlgorithmAvailability()
    {
        IsKeySupported = CheckKeySupport();
        IsHashSupported = CheckHashSupport();
        IsDsa = CheckDsa();
    }

    /// <summary>
    /// Returns true only for the three brainpool schemes. Every other TLS 1.3 value, and a missing
    /// TLS 1.3 form, gives false.
    /// </summary>
    internal bool CanUseTls13()
    {
        if (Tls13SignatureScheme.IsEmpty)
            return false;

        switch (Tls13SignatureScheme.GetValue())
        {
            case SignatureScheme3.EcdsaBrainpoolP256r1Tls13Sha256:
            case SignatureScheme3.EcdsaBrainpoolP384r1Tls13Sha384:
            case SignatureScheme3.EcdsaBrainpoolP512r1Tls13Sha512:
                return true;
            default:
                return false;
        }
    }

    private bool CheckDsa()
    {
        // Uses HasValue where the other checks use IsEmpty. In both cases a scheme without a TLS
        // 1.2 form is handled first, so GetValue is never called on an empty value.
        if (!Tls12SignatureScheme.HasValue)
            return false;

        // Keeps only the low (signature) byte of the TLS 1.2 code and matches it against 0x02. For
        // a code of 0x0202 this gives 0x02, so IsDsa is true; for 0x0401 it gives 0x01, so IsDsa is
        // false. The high (hash) byte does not affect the result.
        return ((int)Tls12SignatureScheme.GetValue() & 0x00FF) == 0x0002;
    }

    /// <summary>
    /// Looks only at the TLS 1.2 form. Schemes that exist only in TLS 1.3 therefore always report
    /// the hash as unsupported, even when the digest they use is available.
    /// </summary>
    private bool CheckHashSupport()
    {
        if (Tls12SignatureScheme.IsEmpty)
            return false;

        // All three digests are queried up front, on every call, whichever one the switch ends up
        // needing.
        bool sha256 = HashingAlgorithm.IsSupported(HashingAlgorithmId.SHA256);
        bool sha384 = HashingAlgorithm.IsSupported(HashingAlgorithmId.SHA384);
        bool sha512 = HashingAlgorithm.IsSupported(HashingAlgorithmId.SHA512);

        switch (Tls12SignatureScheme.GetValue())
        {
            // The SHA-1 based codes return true without asking HashingAlgorithm about SHA-1.
            case Tls12SignatureAlgorithm.rsa_pkcs1_sha1:
            case Tls12SignatureAlgorithm.dsa_sha1:
            case Tls12SignatureAlgorithm.ecdsa_sha1:
                return true;
            case Tls12SignatureAlgorithm.rsa_pkcs1_sha256:
            case Tls12SignatureAlgorithm.ecdsa_secp256r1_sha256:
                return sha256;
            case Tls12SignatureAlgorithm.rsa_pkcs1_sha384:
            case Tls12SignatureAlgorithm.ecdsa_secp384r1_sha384:
                return sha384;
            case Tls12SignatureAlgorithm.rsa_pkcs1_sha512:
            case Tls12SignatureAlgorithm.ecdsa_secp521r1_sha512:
            // For ed25519 the result depends on whether SHA-512 is supported. A library without
            // SHA-512 therefore reports IsHashSupported false for ed25519.
            case Tls12SignatureAlgorithm.ed25519:
                return sha512;
            // Any other TLS 1.2 code counts as having an unsupported hash.
            default:
                return false;
        }
    }

    /// <summary>
    /// Looks only at the TLS 1.3 form. The RSA and SHA-1 ECDSA values count as supported without a
    /// library query, while each curve-specific value asks AsymmetricKeyAlgorithm about its
    /// algorithm and curve identifier string.
    /// </summary>
    private bool CheckKeySupport()
    {
        if (Tls13SignatureScheme.IsEmpty)
            return false;

        switch (Tls13SignatureScheme.GetValue())
        {
            case SignatureScheme3.RsaPkcs1Sha1:
            case SignatureScheme3.EcdsaSha1:
            case SignatureScheme3.RsaPkcs1Sha256:
            case SignatureScheme3.RsaPkcs1Sha384:
            case SignatureScheme3.RsaPkcs1Sha512:
            case SignatureScheme3.RsaPssRsaeSha256:
            case SignatureScheme3.RsaPssRsaeSha384:
            case SignatureScheme3.RsaPssRsaeSha512:
                return true;
            case SignatureScheme3.EcdsaSecp256r1Sha256:
                // The comparison accepts only AlgorithmSupportResult.Supported. Any other result
                // the library returns for this algorithm and curve makes IsKeySupported false.
                return AsymmetricKeyAlgorithm.GetSupportState(AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7", 0) == AlgorithmSupportResult.Supported;
            case SignatureScheme3.EcdsaSecp384r1Sha384:
                return AsymmetricKeyAlgorithm.GetSupportState(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.34", 0) == AlgorithmSupportResult.Supported;
            case SignatureScheme3.EcdsaSecp521r1Sha512:
                return AsymmetricKeyAlgorithm.GetSupportState(AsymmetricKeyAlgorithmId.ECDsa, "1.3.132.0.35", 0) == AlgorithmSupportResult.Supported;
            case SignatureScheme3.Ed25519:
                // Ed25519 is queried as EdDsa rather than ECDsa. It is the only case here that
                // uses that algorithm id.
                return AsymmetricKeyAlgorithm.GetSupportState(AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112", 0) == AlgorithmSupportResult.Supported;
            case SignatureScheme3.EcdsaBrainpoolP256r1Tls13Sha256:
                return AsymmetricKeyAlgorithm.GetSupportState(AsymmetricKeyAlgorithmId.ECDsa, "1.3.36.3.3.2.8.1.1.7", 0) == AlgorithmSupportResult.Supported;
            case SignatureScheme3.EcdsaBrainpoolP384r1Tls13Sha384:
                return AsymmetricKeyAlgorithm.GetSupportState(AsymmetricKeyAlgorithmId.ECDsa, "1.3.36.3.3.2.8.1.1.11", 0) == AlgorithmSupportResult.Supported;
            case SignatureScheme3.EcdsaBrainpoolP512r1Tls13Sha512:
                return AsymmetricKeyAlgorithm.GetSupportState(AsymmetricKeyAlgorithmId.ECDsa, "1.3.36.3.3.2.8.1.1.13", 0) == AlgorithmSupportResult.Supported;
            // These values are listed explicitly but return false, the same as the default branch.
            // None of them can reach EnumerateAll.
            case SignatureScheme3.Ed448:
            case SignatureScheme3.RsaPssPssSha256:
            case SignatureScheme3.RsaPssPssSha384:
            case SignatureScheme3.RsaPssPssSha512:
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Checks object equality
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public bool Equals(SignatureScheme2? other)
    {
        // Equality depends only on Name, not on the stored TLS forms. For example, new
        // SignatureScheme2("RSA_PKCS1_SHA256") equals RsaPkcs1Sha256 if parsing that spelling
        // succeeds.
        if (other == null)
            return false;
        if (ReferenceEquals(this, other))
            return true;
        return String.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks object equality
    /// </summary>
    /// <param name="obj"></param>
    /// <returns></returns>
    public override bool Equals(object? obj)
    {
        if (obj == null)
            return false;
        if (ReferenceEquals(this, obj))
            return true;
        // Requires the exact runtime type. Since the class is sealed, this only rejects objects of
        // other types before the cast.
        if (obj.GetType() != GetType())
            return false;
        return Equals((SignatureScheme2)obj);
    }

    /// <summary>
    /// Calculates hash code
    /// </summary>
    /// <returns></returns>
    public override int GetHashCode()
    {
        // Uses the same case-insensitive ordinal comparer as Equals, so names differing only in
        // case produce the same hash. This keeps dictionary and set lookups consistent with
        // Equals.
        return Name == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(Name);
    }

    /// <summary>
    /// Returns string representation of the scheme.
    /// 
    /// It is not guaranteed that the returned value is stable, 
    /// therefore, this function is convenient for logging, debugging, etc.
    /// </summary>
    /// <returns></returns>
    public override string ToString()
    {
        // For the shared RSA instance the result is "Name: rsa_pkcs1_sha256".
        return $"Name: {Name}";
    }

    /// <summary>
    /// Gets all signature schemes whose key algorithm is supported
    /// </summary>
    internal static IEnumerable<SignatureScheme2> EnumerateAll()
    {
        // Being an iterator, this reads each IsKeySupported flag only when the caller advances the
        // enumeration. A later InitializeAll therefore changes the results of later enumerations.
        // The yield order is the fixed order listed here, not the field declaration order.
        if (rsaPkcs1Sha256.IsKeySupported) yield return rsaPkcs1Sha256;
        if (rsaPkcs1Sha384.IsKeySupported) yield return rsaPkcs1Sha384;
        if (rsaPkcs1Sha512.IsKeySupported) yield return rsaPkcs1Sha512;
        if (ecdsaSecp256r1Sha256.IsKeySupported) yield return ecdsaSecp256r1Sha256;
        if (ecdsaSecp384r1Sha384.IsKeySupported) yield return ecdsaSecp384r1Sha384;
        if (ecdsaSecp521r1Sha512.IsKeySupported) yield return ecdsaSecp521r1Sha512;
        if (ecdsaBrainpoolP256r1TlS13Sha256.IsKeySupported) yield return ecdsaBrainpoolP256r1TlS13Sha256;
        if (ecdsaBrainpoolP384r1TlS13Sha384.IsKeySupported) yield return ecdsaBrainpoolP384r1TlS13Sha384;
        if (ecdsaBrainpoolP512r1TlS13Sha512.IsKeySupported) yield return ecdsaBrainpoolP512r1TlS13Sha512;
        if (rsaPssRsaeSha256.IsKeySupported) yield return rsaPssRsaeSha256;
        if (rsaPssRsaeSha384.IsKeySupported) yield return rsaPssRsaeSha384;
        if (rsaPssRsaeSha512.IsKeySupported) yield return rsaPssRsaeSha512;
        if (rsaPssPssSha256.IsKeySupported) yield return rsaPssPssSha256;
        if (rsaPssPssSha384.IsKeySupported) yield return rsaPssPssSha384;
        if (rsaPssPssSha512.IsKeySupported) yield return rsaPssPssSha512;
        if (rsaPkcs1Sha1.IsKeySupported) yield return rsaPkcs1Sha1;
        if (ed25519.IsKeySupported) yield return ed25519;
        if (ed448.IsKeySupported) yield return ed448;
        if (ecdsaSha1.IsKeySupported) yield return ecdsaSha1;
        if (dsaSha1.IsKeySupported) yield return dsaSha1;
    }

    /// <summary>
    /// Must list the same instances as EnumerateAll. An instance left out here would keep the flags
    /// computed at type initialization.
    /// </summary>
    internal static void InitializeAll()
    {
        rsaPkcs1Sha256.Initialize();
        rsaPkcs1Sha384.Initialize();
        rsaPkcs1Sha512.Initialize();
        ecdsaSecp256r1Sha256.Initialize();
        ecdsaSecp384r1Sha384.Initialize();
        ecdsaSecp521r1Sha512.Initialize();
        ecdsaBrainpoolP256r1TlS13Sha256.Initialize();
        ecdsaBrainpoolP384r1TlS13Sha384.Initialize();
        ecdsaBrainpoolP512r1TlS13Sha512.Initialize();
        rsaPssRsaeSha256.Initialize();
        rsaPssRsaeSha384.Initialize();
        rsaPssRsaeSha512.Initialize();
        rsaPssPssSha256.Initialize();
        rsaPssPssSha384.Initialize();
        rsaPssPssSha512.Initialize();
        rsaPkcs1Sha1.Initialize();
        ed25519.Initialize();
        ed448.Initialize();
        ecdsaSha1.Initialize();
        dsaSha1.Initialize();
    }

    /// <summary>
    /// Each assignment runs the internal constructor, which computes the support flags immediately.
    /// Every shared instance therefore has valid flags before any static member is first used.
    /// Instances given Optional.Empty for one form exist in only one protocol version.
    /// </summary>
    static SignatureScheme2()
    {
        rsaPkcs1Sha256 = new SignatureScheme2("rsa_pkcs1_sha256", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.rsa_pkcs1_sha256, (Optional<SignatureScheme3>)SignatureScheme3.RsaPkcs1Sha256);
        rsaPkcs1Sha384 = new SignatureScheme2("rsa_pkcs1_sha384", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.rsa_pkcs1_sha384, (Optional<SignatureScheme3>)SignatureScheme3.RsaPkcs1Sha384);
        rsaPkcs1Sha512 = new SignatureScheme2("rsa_pkcs1_sha512", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.rsa_pkcs1_sha512, (Optional<SignatureScheme3>)SignatureScheme3.RsaPkcs1Sha512);
        ecdsaSecp256r1Sha256 = new SignatureScheme2("ecdsa_secp256r1_sha256", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.ecdsa_secp256r1_sha256, (Optional<SignatureScheme3>)SignatureScheme3.EcdsaSecp256r1Sha256);
        ecdsaSecp384r1Sha384 = new SignatureScheme2("ecdsa_secp384r1_sha384", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.ecdsa_secp384r1_sha384, (Optional<SignatureScheme3>)SignatureScheme3.EcdsaSecp384r1Sha384);
        ecdsaSecp521r1Sha512 = new SignatureScheme2("ecdsa_secp521r1_sha512", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.ecdsa_secp521r1_sha512, (Optional<SignatureScheme3>)SignatureScheme3.EcdsaSecp521r1Sha512);
        rsaPssRsaeSha256 = new SignatureScheme2("rsa_pss_rsae_sha256", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.RsaPssRsaeSha256);
        rsaPssRsaeSha384 = new SignatureScheme2("rsa_pss_rsae_sha384", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.RsaPssRsaeSha384);
        rsaPssRsaeSha512 = new SignatureScheme2("rsa_pss_rsae_sha512", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.RsaPssRsaeSha512);
        ed25519 = new SignatureScheme2("ed25519", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.ed25519, (Optional<SignatureScheme3>)SignatureScheme3.Ed25519);
        ed448 = new SignatureScheme2("ed448", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.Ed448);
        rsaPssPssSha256 = new SignatureScheme2("rsa_pss_pss_sha256", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.RsaPssPssSha256);
        rsaPssPssSha384 = new SignatureScheme2("rsa_pss_pss_sha384", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.RsaPssPssSha384);
        rsaPssPssSha512 = new SignatureScheme2("rsa_pss_pss_sha512", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.RsaPssPssSha512);
        rsaPkcs1Sha1 = new SignatureScheme2("rsa_pkcs1_sha1", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.rsa_pkcs1_sha1, (Optional<SignatureScheme3>)SignatureScheme3.RsaPkcs1Sha1);
        // dsa_sha1 gets no TLS 1.3 form, so its IsKeySupported is false. EnumerateAll therefore
        // never yields it.
        dsaSha1 = new SignatureScheme2("dsa_sha1", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.dsa_sha1, Optional<SignatureScheme3>.Empty);
        ecdsaSha1 = new SignatureScheme2("ecdsa_sha1", (Optional<Tls12SignatureAlgorithm>)Tls12SignatureAlgorithm.ecdsa_sha1, (Optional<SignatureScheme3>)SignatureScheme3.EcdsaSha1);
        // The three brainpool instances are TLS 1.3 only, which matches CanUseTls13 accepting
        // exactly these three values.
        ecdsaBrainpoolP256r1TlS13Sha256 = new SignatureScheme2("ecdsa_brainpoolP256r1tls13_sha256", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.EcdsaBrainpoolP256r1Tls13Sha256);
        ecdsaBrainpoolP384r1TlS13Sha384 = new SignatureScheme2("ecdsa_brainpoolP384r1tls13_sha384", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.EcdsaBrainpoolP384r1Tls13Sha384);
        ecdsaBrainpoolP512r1TlS13Sha512 = new SignatureScheme2("ecdsa_brainpoolP512r1tls13_sha512", Optional<Tls12SignatureAlgorithm>.Empty, (Optional<SignatureScheme3>)SignatureScheme3.EcdsaBrainpoolP512r1Tls13Sha512);
    }
}
