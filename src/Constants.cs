/// <summary>
/// Holds compile-time string constants: short lower-case curve names, dotted object identifiers for
/// hash, cipher, signature, key, curve, password-based encryption and attribute algorithms, and one
/// error message text. Each member is a const string, so it can serve as a switch case label or an
/// attribute argument. A value read from encoded data matches a member only when every character is
/// the same.
/// </summary>
internal static class NamedCurves
{
    public const string None = "none";
    public const string NistP256 = "nistp256";
    public const string NistP384 = "nistp384";
    public const string NistP521 = "nistp521";
    public const string BrainpoolP256R1 = "brainpoolp256r1";
    public const string BrainpoolP384R1 = "brainpoolp384r1";
    public const string BrainpoolP512R1 = "brainpoolp512r1";
    public const string Secp256K1 = "secp256k1";
    public const string Secp256R1 = "secp256r1";
    public const string Secp384R1 = "secp384r1";
    public const string Secp521R1 = "secp521r1";
    /// <summary>
    /// Curve25519 and X25519 are separate strings, so a check against one of them does not accept
    /// the other spelling.
    /// </summary>
    public const string Curve25519 = "curve25519";
    public const string X25519 = "x25519";
    public const string Ed25519 = "ed25519";
}

internal static class ObjectIdentifiers
{
    public const string DesEde3Cbc = "1.2.840.113549.3.7";
    public const string DesCbc = "1.3.14.3.2.7";
    public const string Rc2Cbc = "1.2.840.113549.3.2";
    public const string Rc4 = "1.2.840.113549.3.4";
    public const string Dsa = "1.2.840.10040.4.1";
    public const string DsaWithSha1 = "1.2.840.10040.4.3";
    public const string Md4 = "1.2.840.113549.2.4";
    public const string Md5 = "1.2.840.113549.2.5";
    public const string Sha1 = "1.3.14.3.2.26";
    public const string HmacSha1 = "1.2.840.113549.2.7";
    public const string HmacSha224 = "1.2.840.113549.2.8";
    public const string HmacSha256 = "1.2.840.113549.2.9";
    public const string HmacSha384 = "1.2.840.113549.2.10";
    public const string HmacSha512 = "1.2.840.113549.2.11";
    public const string Sha224 = "2.16.840.1.101.3.4.2.4";
    public const string Sha256 = "2.16.840.1.101.3.4.2.1";
    public const string Sha384 = "2.16.840.1.101.3.4.2.2";
    public const string Sha512 = "2.16.840.1.101.3.4.2.3";
    public const string PrivateAlgorithm1 = "1.3.6.1.4.1.51682.42.1";
    public const string PrivateAlgorithm2 = "1.3.6.1.4.1.51682.84.1";
    public const string PrivateAlgorithm3 = "1.3.6.1.4.1.51682.84.2";
    public const string RsaEncryption = "1.2.840.113549.1.1.1";
    public const string Md2WithRsa = "1.2.840.113549.1.1.2";
    public const string Md4WithRsa = "1.2.840.113549.1.1.3";
    public const string Md5WithRsa = "1.2.840.113549.1.1.4";
    public const string Sha1WithRsa = "1.2.840.113549.1.1.5";
    public const string RsaPss = "1.2.840.113549.1.1.10";
    /// <summary>
    /// RsaOaep ends in .7 and sits between .10 and .11 here; members are grouped by meaning, not
    /// sorted by their last arc.
    /// </summary>
    public const string RsaOaep = "1.2.840.113549.1.1.7";
    public const string Sha256WithRsa = "1.2.840.113549.1.1.11";
    public const string Sha384WithRsa = "1.2.840.113549.1.1.12";
    public const string Sha512WithRsa = "1.2.840.113549.1.1.13";
    public const string Sha224WithRsa = "1.2.840.113549.1.1.14";
    /// <summary>
    /// Ed25519Legacy and Ed25519 are different strings for keys of the same name, so a test against
    /// Ed25519 alone does not match an identifier under the older arc.
    /// </summary>
    public const string Ed25519Legacy = "1.3.6.1.4.1.11591.15.1";
    public const string X25519 = "1.3.101.110";
    public const string Ed25519 = "1.3.101.112";
    public const string EcdsaWithSha1 = "1.2.840.10045.4.1";
    public const string EcdsaWithSha224 = "1.2.840.10045.4.3.1";
    public const string EcdsaWithSha256 = "1.2.840.10045.4.3.2";
    public const string EcdsaWithSha384 = "1.2.840.10045.4.3.3";
    public const string EcdsaWithSha512 = "1.2.840.10045.4.3.4";
    public const string EcPublicKey = "1.2.840.10045.2.1";
    /// <summary>
    /// Identifiers must be compared as whole strings, because a prefix test is not enough:
    /// Aes128Cbc (ending in 4.1.2) is a prefix of Aes192Cbc (4.1.22) and Aes192Gcm (4.1.26), and
    /// RsaEncryption (1.1.1) is a prefix of Sha256WithRsa through Sha224WithRsa (1.1.11 to 1.1.14).
    /// </summary>
    public const string Aes128Cbc = "2.16.840.1.101.3.4.1.2";
    public const string Aes192Cbc = "2.16.840.1.101.3.4.1.22";
    public const string Aes256Cbc = "2.16.840.1.101.3.4.1.42";
    public const string Aes128Gcm = "2.16.840.1.101.3.4.1.6";
    public const string Aes192Gcm = "2.16.840.1.101.3.4.1.26";
    public const string Aes256Gcm = "2.16.840.1.101.3.4.1.46";
    public const string ChaCha20Poly1305 = "1.2.840.113549.1.9.16.3.18";
    public const string TwofishCbc = "1.3.6.1.4.1.25258.3.3";
    public const string ExtendedCipherMode = "1.3.6.1.4.1.25258.3.2.5";
    public const string ExtendedCipher = "1.3.6.1.4.1.25258.3.102";
    public const string BlowfishEcb = "1.3.6.1.4.1.3029.1.1.1";
    public const string BlowfishCbc = "1.3.6.1.4.1.3029.1.1.2";
    public const string BlowfishCfb = "1.3.6.1.4.1.3029.1.1.3";
    public const string BlowfishOfb = "1.3.6.1.4.1.3029.1.1.4";
    /// <summary>
    /// NistP256Curve and Secp256R1Curve hold the same string, as do NistP384Curve and
    /// Secp384R1Curve, and NistP521Curve and Secp521R1Curve. Listing both members of a pair as case
    /// labels in one switch does not compile, and adding both as keys to a Dictionary throws on the
    /// second Add.
    /// </summary>
    public const string NistP256Curve = "1.2.840.10045.3.1.7";
    public const string NistP384Curve = "1.3.132.0.34";
    public const string NistP521Curve = "1.3.132.0.35";
    public const string BrainpoolP256R1Curve = "1.3.36.3.3.2.8.1.1.7";
    public const string BrainpoolP384R1Curve = "1.3.36.3.3.2.8.1.1.11";
    public const string BrainpoolP512R1Curve = "1.3.36.3.3.2.8.1.1.13";
    public const string Secp256K1Curve = "1.3.132.0.10";
    public const string Secp256R1Curve = "1.2.840.10045.3.1.7";
    public const string Secp384R1Curve = "1.3.132.0.34";
    public const string Secp521R1Curve = "1.3.132.0.35";
    /// <summary>
    /// Mgf1 names the mask generation function carried inside RSA-PSS and RSA-OAEP parameters, and
    /// PSpecified names the OAEP label source; neither is an algorithm on its own.
    /// </summary>
    public const string Mgf1 = "1.2.840.113549.1.1.8";
    public const string PSpecified = "1.2.840.113549.1.1.9";
    public const string ContentType = "1.2.840.113549.1.9.3";
    public const string TimestampTokenInfo = "1.2.840.113549.1.9.16.1.4";
    /// <summary>
    /// The first four password-based schemes sit under the PKCS#5 arc (1.2.840.113549.1.5), and the
    /// six after them under the PKCS#12 arc (1.2.840.113549.1.12.1).
    /// </summary>
    public const string PbeWithMd5AndDesCbc = "1.2.840.113549.1.5.3";
    public const string PbeWithMd5AndRc2Cbc = "1.2.840.113549.1.5.6";
    public const string PbeWithSha1AndDesCbc = "1.2.840.113549.1.5.10";
    public const string PbeWithSha1AndRc2Cbc = "1.2.840.113549.1.5.11";
    public const string PbeWithSha1And128BitRc4 = "1.2.840.113549.1.12.1.1";
    public const string PbeWithSha1And40BitRc4 = "1.2.840.113549.1.12.1.2";
    public const string PbeWithSha1And128BitRc2Cbc = "1.2.840.113549.1.12.1.5";
    public const string PbeWithSha1And40BitRc2Cbc = "1.2.840.113549.1.12.1.6";
    public const string PbeWithSha1And3KeyTripleDesCbc = "1.2.840.113549.1.12.1.3";
    public const string PbeWithSha1And2KeyTripleDesCbc = "1.2.840.113549.1.12.1.4";
    /// <summary>
    /// This is the identifier of the certificate extension that lists permitted purposes, not the
    /// identifier of a purpose.
    /// </summary>
    public const string ExtendedKeyUsage = "2.5.29.37";
}

internal static class ErrorMessages
{
    /// <summary>
    /// The text is a fixed English sentence, so any code that matches or shows the message sees
    /// exactly this wording.
    /// </summary>
    public const string AuthenticationTagCheckFailed = "Authentication tag check failed.";
}
