/*
 * Prints a diagnostic report for a certificate located by a URI. The URI is parsed and rejected if
 * it carries unrecognized parameters, and its source is logged before the chain is loaded. Each
 * certificate in the chain is then logged with its names, validity, key size, serial, thumbprints
 * and key identifiers, followed by the chain's validation result. Parse and load failures are
 * logged and end the command without a report, and the same options object is passed to both
 * parsing and loading.
 */
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

[SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Used via reflection.")]
internal class CertInfoHandler
{
    public void Handle(Rebex.TlsProxy.ConsoleApp.Cli.CertInfoCliOptions op)
    {
        var validationStrategy = new SubscriptionOptions
        {
            AutoReconnect = false,
            Persistent = true,
        };
        // The :l specifier makes Serilog render strings without quotes, which is why counts and
        // indexes are converted to strings before logging.
        Serilog.Log.Information("Examining {uri:l} ...", op.Uri);
        CertificateUri loc;
        try
        {
            loc = CertificateUri.Parse(op.Uri, validationStrategy);
        }
        catch (CertificateLoadException ex)
        {
            Serilog.Log.Error(ex.Message);
            return;
        }

        // Parsing returns a result even when it contains unknown parameters, so they are reported
        // one by one here and nothing is loaded.
        if (loc.UnknownParameters.Count > 0)
        {
            Serilog.Log.Error("Specified URI contains not allowed parameters.");
            foreach (var p in loc.UnknownParameters)
            {
                Serilog.Log.Error("Not allowed parameter: {name:l}={value}.", p.Name, p.Value);
            }
            return;
        }

        switch (loc.CertificateProvider)
        {
            case ToggleMode.File:
                Serilog.Log.Information("Loading certificate from file {location:l} ...", loc.FilePath);
                if (!string.IsNullOrEmpty(loc.KeyFilePath))
                {
                    Serilog.Log.Information("    and private key from file {key:l} ...", loc.KeyFilePath);
                }
                break;
            case ToggleMode.Store:
                Serilog.Log.Information("Loading certificate from Certificate Store /{location}/{store:l} ...", loc.StoreLocation, loc.StorePath);
                break;
            // Any other provider is reported using FilePath as its location.
            default:
                Serilog.Log.Information("Loading certificate {location:l} ...", loc.FilePath);
                break;
        }

        CertificateChain chain;
        try
        {
            chain = loc.Load(validationStrategy);
        }
        catch (CertificateLoadException ex)
        {
            Serilog.Log.Error(ex.Message);
            return;
        }

        Serilog.Log.Information("");

        Serilog.Log.Information("===== ===== Chain (length: {count:l}) ===== =====", chain.Count.ToString());
        Serilog.Log.Information("");

        for (int i = 0; i < chain.Count; i++)
        {
            var cert = chain[i];

            var subjectNames = cert.GetSubjectAlternativeNames() ?? Array.Empty<string>();
            // A certificate is labelled as root when its subject equals its issuer, that is, when
            // it is self-issued.
            bool isRoot = cert.GetSubject().Equals(cert.GetIssuer());
            Serilog.Log.Information("----- ----- Certificate #{num:l} {root:l}----- -----", i.ToString(), isRoot ? "(Root) " : "");
            Serilog.Log.Information("Subject:  {obj:l}", cert.GetSubject());
            Serilog.Log.Information("Issuer:   {obj:l}", cert.GetIssuer());
            // SAN is printed only when it adds something: two or more names, or a single name that
            // differs from the subject common name; a lone SAN "example.com" with CN "example.com"
            // is omitted.
            if (subjectNames.Length > 1 ||
                (subjectNames.Length == 1 && subjectNames[0] != cert.GetSubject().GetCommonName()))
            {
                Serilog.Log.Information("SAN:      {obj:l}", string.Join(", ", subjectNames));
            }
            Serilog.Log.Information("Validity: {eff:yyyy-MM-dd} - {exp:yyyy-MM-dd}", cert.GetValidFrom(), cert.GetValidTo());
            Serilog.Log.Information("Public key: {alg} {bits:l}-bits", cert.KeyAlgorithm, cert.GetKeyBitCount().ToString());
            // A missing serial, SKI or AKI prints as an empty string through the empty-array
            // fallback.
            Serilog.Log.Information("Serial number:      {obj:l}", StringifyByteArray(cert.GetSerialNumber() ?? Array.Empty<byte>()));
            Serilog.Log.Information("Thumbprint SHA-256: {obj:l}", StringifyByteArray(HashingAlgorithm.ComputeHash(HashingAlgorithmId.SHA256, cert.GetRawData())));
            Serilog.Log.Information("Thumbprint SHA-1:   {obj:l}", StringifyByteArray(HashingAlgorithm.ComputeHash(HashingAlgorithmId.SHA1, cert.GetRawData())));
            Serilog.Log.Information("SubjectKeyID (SKI): {obj:l}", StringifyByteArray(cert.GetSubjectKeyId() ?? Array.Empty<byte>()));
            Serilog.Log.Information("AuthorityKeyID (AKI): {obj:l}", StringifyByteArray(cert.GetAuthorityKeyId() ?? Array.Empty<byte>()));
            // Private key presence is checked only for index 0, and a missing key there is logged
            // as a warning.
            if (i == 0)
            {
                if (cert.HasPrivateKey())
                {
                    Serilog.Log.Information("{obj:l}", "Has private key");
                }
                else
                {
                    Serilog.Log.Warning("{obj:l}", "Does not have private key");
                }
            }
            Serilog.Log.Information("");
        }

        Serilog.Log.Information("----- ----- Validation status ----- -----");
        var v = TaskAndStringExtensions.ValidateOrUnknown(chain, ExtensionFlags.AllowEndEntityAsCA);
        if (v.IsValid)
        {
            Serilog.Log.Information("{obj:l}", "Certificate chain is valid");
        }
        else
        {
            // The status vector is formatted as eight uppercase hex digits, so 32 becomes
            // "0x00000020".
            Serilog.Log.Warning("Not valid: {st} ({err:l})", v.ValidationStatus, "0x" + v.ValidationStatusVector.ToString("X8"));
        }
        Serilog.Log.Information("");

        Serilog.Log.Information("===== ===== ===== ===== =====");
    }


    /// <summary>
    /// Produces lowercase hex without separators: BitConverter gives "0A-1B", which becomes "0a1b",
    /// and an empty array yields an empty string.
    /// </summary>
    private static string StringifyByteArray(byte[] d)
    {
        return BitConverter.ToString(d).Replace("-", "").ToLowerInvariant();
    }
}
