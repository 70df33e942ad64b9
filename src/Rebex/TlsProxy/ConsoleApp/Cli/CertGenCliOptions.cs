/*
 * Defines the options of the "certgen" verb. Each configurable option arrives as a raw string that
 * a RegexPattern attribute checks. InitializeValues then turns every non-empty string into its
 * typed counterpart (key algorithm, key size, months, hash, key format, overwrite flag), so each
 * typed property keeps its default unless that option was given. The Parse helpers lowercase the
 * input, map it to an enum value, and throw a NotSupportedException passed through LogAndTrack for
 * anything unknown.
 */
using System;
using FluentValidation;
using JetBrains.Annotations;
using Rebex.CmdParse;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;
using Rebex.TlsProxy.Cli;

namespace Rebex.TlsProxy.ConsoleApp.Cli
{
    /// <summary>
    /// CLI validation of <see cref="CertGenCliOptions"/> used in <see cref="CliCommand"/>.
    /// </summary>
	[VerbAttribute("certgen")]
    public class CertGenCliOptions : VerbOptionsBase
    {
        /// <summary>
        /// Options overwrite name.
        /// </summary>
        [PublicAPI]
        public const string OverwriteName = "overwrite";
        // ReSharper disable once InconsistentNaming
        private const string AllowedKeyAlgorithms
            = "RSA|ECDSA|EDDSA" // modern naming
              + "|ECDSA-NistP|ECDSA-Brainpool" // modern curves naming
              + "|Ed25519"; // modern naming

        // ReSharper disable once InconsistentNaming
        private const string AllowedHashAlgorithms
            = "MD-5|SHA-1|SHA-256|SHA-384|SHA-512"; // modern naming

        // ReSharper disable once InconsistentNaming
        private const string AllowedKeyFormats
            = "PKCS8|PKCS8-b64" // proprietary
              + "|PuTTY-PPKv2|PuTTY-PPKv3|OpenSSH|OpenSSH-b64" // SSH
              ;

        /// <summary>
        /// Name of the manual page for this verb; the DefaultCliOptions override returns null
        /// instead.
        /// </summary>
        [PublicAPI]
        public override string ManPageFileName => "TlsProxy-certgen";

        // tls-proxy certgen my.key.file.b64

        [ValueAttribute("filename", 0, Required = true)]
        public string FileName { get; set; } = null!;

        // tls-proxy certgen my.key.file.b64 [--password=STRING]
        [OptionAttribute('p', "password", Required = false)]
        public string Password { get; set; } = "";


        /// <summary>
        /// The pattern anchors the whole value to one AllowedKeyAlgorithms alternative, and the
        /// same constant is passed as ErrorMessageResourceName.
        /// </summary>
        [RegexPattern("^(" + AllowedKeyAlgorithms + ")$", ErrorMessageResourceName = AllowedKeyAlgorithms)]
        [OptionAttribute('t', "type", Required = false)]
        public string? KeyAlgorithmValue { get; set; }

        /// <summary>
        /// Typed key algorithm; it stays Rsa2 unless --type is non-empty, in which case
        /// InitializeValues replaces it.
        /// </summary>
        public Priority KeyAlgorithm { get; set; } = Priority.Rsa2;

        /// <summary>
        /// Only a non-empty run of decimal digits matches, so KeySizeValue can reach int.Parse
        /// without a sign or spaces.
        /// </summary>
        [RegexPattern("^([0-9]+)$", Label = "only numbers are allowed")]
        [OptionAttribute('b', "bits", Required = false)]
        public string? KeySizeValue { get; set; }

        /// <summary>
        /// Parsed from --bits; it stays 0 when the option is absent or empty.
        /// </summary>
        public int KeySize { get; set; } = 0;


        /// <summary>
        /// Used as given, with no pattern check and no conversion step.
        /// </summary>
        [OptionAttribute('s', "subject", Required = false)]
        public string? Subject { get; set; } = "CN=localhost";


        [RegexPattern("^([0-9]+)$", Label = "only numbers are allowed")]
        [OptionAttribute('m', "months", Required = false)]
        public string? MonthsValue { get; set; } = null;

        /// <summary>
        /// Certificate lifetime in months; it is 12 unless --months gives digits, e.g.
        /// "--months=24" sets 24.
        /// </summary>
        public int Months { get; set; } = 12;


        [RegexPattern("^(" + AllowedHashAlgorithms + ")$", ErrorMessageResourceName = AllowedHashAlgorithms)]
        [OptionAttribute('h', "hash", Required = false)]
        public string? HashValue { get; set; }

        /// <summary>
        /// Holds the enum value 0 until --hash is parsed.
        /// </summary>
        public HashingAlgorithmId Hash { get; set; } = 0;

        /// <summary>
        /// Kept as one raw string; this class does not split or check it.
        /// </summary>
        [OptionAttribute('a', "alt-hosts", Required = false)]
        public string? AlternativeHostnames { get; set; } = null;


        [RegexPattern("^(" + AllowedKeyFormats + ")$", ErrorMessageResourceName = AllowedKeyFormats)]
        [OptionAttribute('k', "key-format", Required = false)]
        public string? KeyFormatValue { get; set; }

        /// <summary>
        /// Base64Pkcs8, which the "pkcs8-b64" spelling also maps to, is used when --key-format is
        /// absent.
        /// </summary>
        public PrivateKeyFormat KeyFormat { get; set; } = PrivateKeyFormat.Base64Pkcs8;

        /// <summary>
        /// Only the lowercase words "true" or "false" match, so bool.Parse below receives one of
        /// those two.
        /// </summary>
        [RegexPattern("^(true|false)$", ErrorMessageResourceName = "true|false")]
        [OptionAttribute('o', OverwriteName, Required = false)]
        public string? OverwriteValue { get; set; }

        public bool Overwrite { get; set; } = false;

        /// <summary>
        /// Each step checks string.IsNullOrEmpty first, so an omitted or empty option leaves the
        /// matching typed property at its default.
        /// </summary>
        protected override void InitializeValues()
        {
            // certificate key algo, size?

            if (!string.IsNullOrEmpty(KeyAlgorithmValue))
            {
                // An unrecognised value throws here and stops initialisation, so the later options
                // are not converted.
                var newKeyAlgorithm = ParseCertificateKeyAlgorithm(KeyAlgorithmValue);
                KeyAlgorithm = newKeyAlgorithm;
            }

            // A digit string beyond the int range, such as "99999999999", makes int.Parse throw
            // OverflowException even though the pattern accepted it.
            if (!string.IsNullOrEmpty(KeySizeValue))
                KeySize = int.Parse(KeySizeValue);

            // months
            if (!string.IsNullOrEmpty(MonthsValue))
                Months = int.Parse(MonthsValue);

            // hash algo
            if (!string.IsNullOrEmpty(HashValue))
                Hash = ParseHashingAlgorithmId(HashValue);

            // key format
            if (!string.IsNullOrEmpty(KeyFormatValue))
                KeyFormat = ParsePrivateKeyFormat(KeyFormatValue);

            // Overwrite only becomes true when "true" is passed explicitly.
            if (!string.IsNullOrEmpty(OverwriteValue))
                Overwrite = bool.Parse(OverwriteValue);
        }

        /// <summary>
        /// Maps the --type text to a Priority value without regard to case, e.g. "ECDSA-Brainpool"
        /// becomes "ecdsa-brainpool" and then Priority.EcdsaBrainpool.
        /// </summary>
        private static Priority ParseCertificateKeyAlgorithm(string value)
        {
            /*
                RSA, ECDSA, EdDSA,
                ECDSA-NistP, ECDSA-Brainpool, Ed25519
            */
            string article = value.ToLowerInvariant();
            switch (article)
            {
                // Both the hyphenated and the unhyphenated curve spellings are accepted, and
                // "ecdsa" alone means the NIST P curve family.
                case "rsa":
                    return Priority.Rsa2;
                case "ecdsa":
                case "ecdsanistp":
                case "ecdsa-nistp":
                    return Priority.Ecdsa;
                case "ecdsabrainpool":
                case "ecdsa-brainpool":
                    return Priority.EcdsaBrainpool;
                // "eddsa" and "ed25519" both yield Ed25519.
                case "eddsa":
                case "ed25519":
                    return Priority.Ed25519;
                default:
                    // The message lists the accepted spellings from the same constant the pattern
                    // uses.
                    throw ExceptionExtensions.LogAndTrack(new NotSupportedException($"Invalid --type value ({value}) - supported are: {AllowedKeyAlgorithms}."));
            }
        }

        /// <summary>
        /// Maps the --key-format text without regard to case; e.g. "OpenSSH-b64" becomes
        /// NewOpenSsh, while plain "openssh" becomes OpenSsh.
        /// </summary>
        private static PrivateKeyFormat ParsePrivateKeyFormat(string value)
        {
            string article = value.ToLowerInvariant();

            switch (article)
            {
                case "pkcs8":
                    return PrivateKeyFormat.RawPkcs8;
                case "pkcs8-b64":
                    return PrivateKeyFormat.Base64Pkcs8;
                // The two PuTTY entries differ by PPK version: v2 maps to Putty and v3 maps to
                // PPK3.
                case "putty-ppkv2":
                    return PrivateKeyFormat.Putty;
                case "putty-ppkv3":
                    return PrivateKeyFormat.PPK3;
                case "openssh":
                    return PrivateKeyFormat.OpenSsh;
                case "openssh-b64":
                    return PrivateKeyFormat.NewOpenSsh;
                default:
                    throw ExceptionExtensions.LogAndTrack(new NotSupportedException($"Invalid --key-format value ({value}) - supported are: {AllowedKeyFormats}."));
            }
        }

        /// <summary>
        /// Accepts each hash name with or without its hyphen, e.g. "SHA-256" and "sha256" both give
        /// HashingAlgorithmId.SHA256.
        /// </summary>
        private static HashingAlgorithmId ParseHashingAlgorithmId(string hash)
        {
            string hashAlgorithm = hash.ToLowerInvariant();

            /*
                MD5
                SHA-1
                SHA-256
                SHA-384
                SHA-512
            */
            switch (hashAlgorithm)
            {
                case "md-5":
                case "md5":
                    return HashingAlgorithmId.MD5;
                case "sha-1":
                case "sha1":
                    return HashingAlgorithmId.SHA1;
                case "sha-256":
                case "sha256":
                    return HashingAlgorithmId.SHA256;
                case "sha-384":
                case "sha384":
                    return HashingAlgorithmId.SHA384;
                case "sha-512":
                case "sha512":
                    return HashingAlgorithmId.SHA512;
                // Names outside the five listed, such as "sha-224", end here.
                default:
                    throw ExceptionExtensions.LogAndTrack(new NotSupportedException($"Invalid --hash value ({hash}) - supported values are: {AllowedHashAlgorithms}."));
            }
        }
    }
}
