/*
 * Generates a certificate and private key from the command-line options and writes them to one
 * base path: the certificate as .crt, a .pfx unless the algorithm is Ed25519, and the key as .key.
 * Unless overwriting is allowed, Handle checks for existing output both before and after
 * generation, and CertExistsMessage logs any conflict.
 */
using Rebex.Security.Certificates;
using System.Diagnostics.CodeAnalysis;
using System.IO;

[SuppressMessage("Performance", "CA1822:Mark members as static", Justification = "Used via reflection.")]
internal class CertGenHandler
{
    public void Handle(Rebex.TlsProxy.ConsoleApp.Cli.CertGenCliOptions op)
    {
        // Relative names resolve against the current directory, so FileName "site" yields
        // site.crt, site.pfx and site.key there.
        var baseName = Path.GetFullPath(op.FileName);
        var file = baseName + ".crt";
        var pfxFile = baseName + ".pfx";
        var keyFile = baseName + ".key";
        if (!op.Overwrite && CertExistsMessage(pfxFile, file))
        {
            // file already exists
            return;
        }

        var cert = CertificateFactory.GenerateCertificate(op.Subject, op.KeyAlgorithm, op.KeySize, op.Hash, op.Months, op.AlternativeHostnames, out var privateKey);
        // Repeated after generation, so a file that appeared while the key was being created is
        // still not overwritten.
        if (!op.Overwrite && CertExistsMessage(pfxFile, file))
        {
            // file already exists
            return;
        }

        string certFile = file;
        // No .pfx is written for Ed25519, and the final log then reports the .crt path instead.
        if (op.KeyAlgorithm != Priority.Ed25519)
        {
            cert.Save(pfxFile, HashKind.Pfx, op.Password);
            certFile = pfxFile;
        }

        cert.Save(file, HashKind.Cert);

        privateKey.Save(keyFile, op.Password, op.KeyFormat);

        Serilog.Log.Information("Generated {KeyAlgorithm} certificate and saved to {Path}.", KeyAlgorithmToString(op.KeyAlgorithm), certFile);
    }


    private string KeyAlgorithmToString(Priority alg)
    {
        return alg switch
        {
            Priority.Rsa2 => "RSA",
            Priority.Ecdsa => "ECDSA (NIST-P)",
            Priority.EcdsaBrainpool => "ECDSA (Brainpool)",
            Priority.Ed25519 => "Ed25519",
            _ => $"'{alg}'",
        };
    }


    /// <summary>
    /// Only the .pfx and .crt paths are checked, .pfx first, so when both exist the error names the
    /// .pfx.
    /// </summary>
    private bool CertExistsMessage(string pfxFile, string certFile)
    {
        var exists = File.Exists(pfxFile);
        var exString = exists ? pfxFile : null!;
        if (exString == null)
        {
            exists = File.Exists(certFile);
            exString = exists ? certFile : null!;
        }

        if (!exists)
        {
            return false;
        }

        Serilog.Log.Error(
            "File {Path} already exists. Use {option} to overwrite files.",
            exString,
            "--overwrite true");
        return true;
    }
}
