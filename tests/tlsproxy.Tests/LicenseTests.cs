/*
 * Both tests call the program's non-public Main by reflection with the console redirected, then
 * check its exit code, what it printed and the licence file it wrote. Each test makes its own
 * signing key (RSA 2048 in one, ECDSA on NIST P-256 in the other), writes it as PKCS#8 PEM into a
 * temporary folder for --key, and verifies the result by passing the public key's PEM bytes to
 * LicenseData.Parse. The Program collection keeps these tests from running alongside others that
 * swap the console or the global logger.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Rebex.TlsProxy.Licensing;
using Serilog;
using Xunit;
using static TempDirectories;

// __issue (job 8) run through the program's Main with a key the test generates, and the licence
// read back with LicenseData.Parse and the matching public key.
[Collection("Program")]
public class LicenseTests
{
    /// <summary>
    /// Returns Main's exit code. The writers are read in the finally block, so both out strings are
    /// set even when Main throws, and the console and the global Serilog logger are put back either
    /// way.
    /// </summary>
    private static int RunMain(out string stdout, out string stderr, params string[] args)
    {
        var main = typeof(CliEntryPoint).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
        var oldOut = Console.Out;
        var oldError = Console.Error;
        var oldLogger = Log.Logger;
        var outWriter = new StringWriter();
        var errorWriter = new StringWriter();
        try
        {
            Console.SetOut(outWriter);
            Console.SetError(errorWriter);
            // Invoke boxes the int result, and an exception thrown inside Main reaches the caller
            // wrapped in TargetInvocationException.
            return (int)main.Invoke(null, new object[] { args });
        }
        finally
        {
            Log.Logger = oldLogger;
            Console.SetOut(oldOut);
            Console.SetError(oldError);
            stdout = outWriter.ToString();
            stderr = errorWriter.ToString();
        }
    }

    /// <summary>
    /// The SubjectPublicKeyInfo PEM text as ASCII bytes, the form the tests hand to
    /// LicenseData.Parse as the verification key.
    /// </summary>
    private static byte[] PublicKeyPem(AsymmetricAlgorithm key)
    {
        return Encoding.ASCII.GetBytes(key.ExportSubjectPublicKeyInfoPem());
    }

    [Fact]
    public void IssuePrintsAndWritesAProLicenceSignedWithTheGivenKey()
    {
        InTempDir(dir =>
        {
            using var rsa = RSA.Create(2048);
            string keyFile = Path.Combine(dir, "master.key");
            string licFile = Path.Combine(dir, "license.key");
            File.WriteAllText(keyFile, rsa.ExportPkcs8PrivateKeyPem());

            int rc = RunMain(out string stdout, out _, "__issue", "pro", "--key", keyFile, "--output", licFile, "--version", "2.1",
                "--company", "Acme Ltd", "--email", "it@acme.example", "--machines", "3", "--endOfSupport", "2030-06-30");

            Assert.Equal(0, rc);
            string text = File.ReadAllText(licFile);
            // The full licence text written to the file also appears in what Main printed.
            Assert.Contains(text, stdout);
            var pro = Assert.IsType<ProLicense>(LicenseData.Parse(text, PublicKeyPem(rsa)));
            Assert.Equal(LicenseData.ProductNameProEdition, pro.Product);
            Assert.Equal(new Version(2, 1), pro.Version);
            Assert.Equal("Acme Ltd", pro.CompanyName);
            Assert.Equal("it@acme.example", pro.Email);
            Assert.Equal(3, pro.MachineCount);
            // Only the date part is compared, so the time of day Parse gives the end of support
            // does not matter.
            Assert.Equal(new DateTime(2030, 6, 30), pro.EndOfSupport.Date);
        });
    }

    [Fact]
    public void IssueNeverOverwritesAndParseRefusesLicencesTheKeyDidNotSign()
    {
        InTempDir(dir =>
        {
            using var signer = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var other = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            string keyFile = Path.Combine(dir, "master.key");
            string licFile = Path.Combine(dir, "license.key");
            File.WriteAllText(keyFile, signer.ExportPkcs8PrivateKeyPem());

            Assert.Equal(0, RunMain(out _, out _, "__issue", "trial", "--key", keyFile, "--output", licFile, "--version", "2.0", "--validUntil", "2030-01-31"));
            string text = File.ReadAllText(licFile);
            Assert.IsType<TrialLicense>(LicenseData.Parse(text, PublicKeyPem(signer)));

            // A second issue to the same output path still exits with 0 and prints a '>>' line. It
            // reports on standard error that the file already exists and leaves the first licence
            // unchanged.
            Assert.Equal(0, RunMain(out string again, out string error, "__issue", "free", "--key", keyFile, "--output", licFile, "--version", "2.0"));
            Assert.Contains(">>", again);
            Assert.Contains("already exists", error);
            Assert.Equal(text, File.ReadAllText(licFile));

            // A licence signed by a different P-256 key is refused with InvalidOperationException,
            // whose inner exception is a ValidationException.
            var refused = Assert.Throws<InvalidOperationException>(() => LicenseData.Parse(text, PublicKeyPem(other)));
            Assert.IsType<ValidationException>(refused.InnerException);
            // No verification key is embedded, so the program's own check refuses every licence.
            Assert.Throws<InvalidOperationException>(() => LicenseData.Parse(text));

            string publicKeyFile = Path.Combine(dir, "master.pub");
            File.WriteAllBytes(publicKeyFile, PublicKeyPem(signer));
            // A PEM file holding only a public key cannot sign, so Main returns -1 and no licence
            // file is created.
            Assert.Equal(-1, RunMain(out _, out _, "__issue", "free", "--key", publicKeyFile, "--output", Path.Combine(dir, "none.key"), "--version", "2.0"));
            Assert.False(File.Exists(Path.Combine(dir, "none.key")));
        });
    }
}
