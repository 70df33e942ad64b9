/*
 * Runs the certgen and certinfo handlers on files in the directory InTempDir gives each test, and
 * checks the certificate URI parser and loader on their own. Results are checked with the .NET
 * X509 and key classes, apart from the code under test, or by searching captured certinfo text for
 * fixed lines. Capture swaps the process-wide Console.Out and Log.Logger, and one test writes to
 * the current user's certificate store, so these tests rely on nothing else running at the same
 * time.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;
using Rebex.TlsProxy.Cli;
using Rebex.TlsProxy.ConsoleApp.Cli;
using Serilog;
using Xunit;
using static TempDirectories;

// certgen and certinfo (jobs 6 and 7) as the router runs them: options parsed by the program's own
// parser, then the handler; the handlers log through the command-line logger, captured from Console.Out.
[Collection("Program")]
public class CertificateJobsTests
{
    /// <summary>
    /// The router's option types let the verb word pick the options class. The cast throws
    /// InvalidCastException if another verb was named. A null result, from options the parser
    /// refuses, passes through as null.
    /// </summary>
    private static T ParseVerb<T>(params string[] args) where T : VerbOptionsBase
    {
        return (T)VerbParser.Parse<VerbOptionsBase>(CliCommandRouter.OptionTypes, args);
    }

    /// <summary>
    /// Console.Out and Log.Logger are process-wide, so both are saved first and restored in
    /// finally, even when the action throws or an assertion inside it fails. Otherwise later tests
    /// would log into this writer. The text is read only after both are restored.
    /// </summary>
    private static string Capture(Action action)
    {
        var oldOut = Console.Out;
        var oldLogger = Log.Logger;
        var writer = new StringWriter();
        try
        {
            Console.SetOut(writer);
            Log.Logger = TlsProxyLogging.CreateMinimalLogger();
            action();
        }
        finally
        {
            Log.Logger = oldLogger;
            Console.SetOut(oldOut);
        }
        return writer.ToString();
    }

    /// <summary>
    /// Output is not captured here, and exceptions from the handler reach the caller, which is how
    /// the refusal tests see NotSupportedException.
    /// </summary>
    private static void CertGen(params string[] args)
    {
        new CertGenHandler().Handle(ParseVerb<CertGenCliOptions>(new[] { "certgen" }.Concat(args).ToArray()));
    }

    /// <summary>
    /// certinfo reports load failures as text rather than throwing, as the last test shows, so the
    /// captured output is what gets inspected.
    /// </summary>
    private static string CertInfo(string uri)
    {
        return Capture(() => new CertInfoHandler().Handle(ParseVerb<CertInfoCliOptions>("certinfo", uri)));
    }

    [Fact]
    public void CertGenWritesPfxCrtAndKeyOfOneSelfSignedCertificate()
    {
        InTempDir(dir =>
        {
            string b = Path.Combine(dir, "srv");
            // The alternative names come as one comma-separated argument and are expected back as
            // two trimmed DNS names; the same password pw protects both the .pfx and the .key.
            CertGen(b, "-t", "ECDSA", "-b", "384", "-s", "CN=srv.example", "-a", "srv.example, www.srv.example", "-p", "pw");

            using var crt = X509CertificateLoader.LoadCertificateFromFile(b + ".crt");
            using var pfx = X509CertificateLoader.LoadPkcs12FromFile(b + ".pfx", "pw");
            Assert.True(pfx.HasPrivateKey);
            Assert.Equal(crt.Thumbprint, pfx.Thumbprint);
            Assert.Equal("CN=srv.example", crt.Subject);
            Assert.Equal(crt.Subject, crt.Issuer);
            Assert.Equal(new[] { "srv.example", "www.srv.example" }, crt.Extensions.OfType<X509SubjectAlternativeNameExtension>().Single().EnumerateDnsNames());

            // With only the certificate itself trusted, Build succeeds just when its signature
            // checks against its own key and it is valid now. Revocation checking is off, so the
            // result never depends on fetching revocation data.
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(crt);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            Assert.True(chain.Build(crt));

            // Matching the SubjectPublicKeyInfo of the decrypted .key to the certificate's key
            // proves the key file belongs to this certificate, beyond the 384-bit size.
            using var key = ECDsa.Create();
            key.ImportFromEncryptedPem(File.ReadAllText(b + ".key"), "pw");
            Assert.Equal(384, key.KeySize);
            using var certKey = crt.GetECDsaPublicKey();
            Assert.Equal(certKey.ExportSubjectPublicKeyInfo(), key.ExportSubjectPublicKeyInfo());
        });
    }

    [Fact]
    public void CertGenRefusesBadOptionsAndKeepsExistingFiles()
    {
        InTempDir(dir =>
        {
            string b = Path.Combine(dir, "c");
            // The parser itself refuses DSA and gives null; Capture only keeps anything it prints
            // off the real console.
            Capture(() => Assert.Null(VerbParser.Parse<VerbOptionsBase>(CliCommandRouter.OptionTypes, new[] { "certgen", b, "-t", "DSA" })));
            // Each key type takes only some sizes: 512 for ECDSA, 3072 for RSA and 512 for Ed25519
            // are refused.
            Assert.Throws<NotSupportedException>(() => CertGen(b, "-t", "ECDSA", "-b", "512"));
            Assert.Throws<NotSupportedException>(() => CertGen(b, "-t", "RSA", "-b", "3072"));
            Assert.Throws<NotSupportedException>(() => CertGen(b, "-t", "Ed25519", "-b", "512"));

            // The hash each key type allows: not MD-5 with ECDSA, only SHA-512 with Ed25519.
            Assert.Throws<NotSupportedException>(() => CertGen(b, "-t", "ECDSA", "-h", "MD-5"));
            Assert.Throws<NotSupportedException>(() => CertGen(b, "-t", "Ed25519", "-h", "SHA-256"));
            Assert.Empty(Directory.GetFiles(dir));

            // Brainpool keys have no SSH form: refused, and no empty .key file is left behind.
            Assert.Throws<NotSupportedException>(() => CertGen(b, "-t", "ECDSA-Brainpool", "-k", "OpenSSH"));
            Assert.False(File.Exists(b + ".key"));

            // Called this way, Ed25519 gives a .crt but no .pfx. A second run without -o must
            // leave the file byte for byte as it was, while -o true writes a new certificate whose
            // bytes differ.
            string e = Path.Combine(dir, "ed");
            CertGen(e, "-t", "Ed25519");
            Assert.False(File.Exists(e + ".pfx"));
            byte[] first = File.ReadAllBytes(e + ".crt");
            CertGen(e, "-t", "Ed25519");
            Assert.Equal(first, File.ReadAllBytes(e + ".crt"));
            CertGen(e, "-t", "Ed25519", "-o", "true");
            Assert.NotEqual(first, File.ReadAllBytes(e + ".crt"));
        });
    }

    [Fact]
    public void CertInfoShowsCertificateFromPfxKeyFileAndStore()
    {
        InTempDir(dir =>
        {
            // The certificate is made with .NET, not certgen, so certinfo reads files it did not
            // write: a .pfx with password pw, a PEM .crt, and an encrypted PKCS#8 .key with its
            // own password kpw.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=info.example", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("info.example");
            san.AddDnsName("alt.example");
            request.CertificateExtensions.Add(san.Build());
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30));
            File.WriteAllBytes(Path.Combine(dir, "info.pfx"), cert.Export(X509ContentType.Pfx, "pw"));
            File.WriteAllText(Path.Combine(dir, "info.crt"), cert.ExportCertificatePem());
            File.WriteAllText(Path.Combine(dir, "info.key"), rsa.ExportEncryptedPkcs8PrivateKeyPem("kpw", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));

            // Parameters follow the path after ';'. The SHA-1 thumbprint is expected in lower case
            // and the SANs joined by a comma and a space.
            string pfxInfo = CertInfo(Path.Combine(dir, "info.pfx") + ";password=pw");
            Assert.Contains("Subject:  CN=info.example", pfxInfo);
            Assert.Contains("SAN:      info.example, alt.example", pfxInfo);
            Assert.Contains("Public key: RSA 2048-bits", pfxInfo);
            Assert.Contains("Thumbprint SHA-1:   " + cert.Thumbprint.ToLowerInvariant(), pfxInfo);
            Assert.Contains("Has private key", pfxInfo);

            // The .crt alone has no key; with key= and the key's password, the pair counts as
            // having one.
            Assert.Contains("Has private key", CertInfo(Path.Combine(dir, "info.crt") + ";key=" + Path.Combine(dir, "info.key") + ";password=kpw"));
            Assert.Contains("Does not have private key", CertInfo(Path.Combine(dir, "info.crt")));

            // This writes to the real current-user store. PersistKeySet lets the stored copy keep
            // its private key, which certinfo is expected to report, and finally removes it again.
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            using var stored = X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx, "pw"), "pw", X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            store.Add(stored);
            try
            {
                string storeInfo = CertInfo("cert:CurrentUser/My/" + cert.Thumbprint);
                Assert.Contains("Subject:  CN=info.example", storeInfo);
                Assert.Contains("Has private key", storeInfo);
            }
            finally
            {
                store.Remove(stored);
            }
        });
    }

    [Fact]
    public void CertificateUriParsesFileAndStoreQueriesAndRefusesBadOnes()
    {
        // Parameter names ignore case and pwd is taken as the password. Relative paths are made
        // absolute against the current directory, or against the Filter directory when the options
        // give one.
        var file = CertificateUri.Parse("server.crt;KEY=server.key;pwd=secret");
        Assert.Equal(ToggleMode.File, file.CertificateProvider);
        Assert.Equal(Path.GetFullPath("server.crt"), file.FilePath);
        Assert.Equal(Path.GetFullPath("server.key"), file.KeyFilePath);
        Assert.Equal("secret", file.Password);
        Assert.Equal(Path.Combine(Path.GetFullPath("base"), "a.pfx"), CertificateUri.Parse("a.pfx", new SubscriptionOptions { Filter = "base" }).FilePath);

        // Machine maps to LocalMachine and Trusted People to TrustedPeople; User and Personal map
        // to CurrentUser and My. All after the store name is the find value, slashes included, and
        // a CA value may itself contain '='.
        var store = CertificateUri.Parse("cert:Machine/Trusted People/www.example;CA=CN=Issuer");
        Assert.Equal(ToggleMode.Store, store.CertificateProvider);
        Assert.Equal(CertificateStoreLocation.LocalMachine, store.StoreLocation);
        Assert.Equal("TrustedPeople", store.StorePath);
        Assert.Equal("www.example", store.FindValue);
        Assert.Equal("CN=Issuer", store.Issuer);
        Assert.Equal((CertificateStoreLocation.CurrentUser, "My", "AB/CD"), CertificateUriParser.ParseCertificateUri("User/Personal/AB/CD"));

        // Each refusal carries its own StatusCode: no path, a store URI without a find value, an
        // unknown location, one parameter given twice in different case, an unknown parameter, and
        // key= on a store URI.
        Assert.Equal(StatusCode.InvalidFormat, Assert.Throws<CertificateLoadException>(() => CertificateUri.Parse(";key=a.key")).ErrorCode);
        Assert.Equal(StatusCode.InvalidFormat, Assert.Throws<CertificateLoadException>(() => CertificateUri.Parse("cert:CurrentUser/My")).ErrorCode);
        Assert.Equal(StatusCode.InvalidStoreLocation, Assert.Throws<CertificateLoadException>(() => CertificateUri.Parse("cert:Nowhere/My/x")).ErrorCode);
        Assert.Equal(StatusCode.DuplicateParameter, Assert.Throws<CertificateLoadException>(() => CertificateUri.Parse("a.crt;Key=a;key=b")).ErrorCode);
        Assert.Equal(StatusCode.UnknownParameter, Assert.Throws<CertificateLoadException>(() => CertificateUri.Parse("a.crt;foo=1")).ErrorCode);
        Assert.Equal(StatusCode.UnknownParameter, Assert.Throws<CertificateLoadException>(() => CertificateUri.Parse("cert:CurrentUser/My/x;key=a")).ErrorCode);
        Assert.Equal("foo", CertificateUri.Parse("a.crt;foo=1", new SubscriptionOptions { Persistent = true }).UnknownParameters.Single().Name);
    }

    [Fact]
    public void CertInfoReportsWrongPasswordsMissingFilesAndForbiddenParameters()
    {
        InTempDir(dir =>
        {
            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var cert = new CertificateRequest("CN=err.example", ec, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            string pfx = Path.Combine(dir, "err.pfx");
            string crt = Path.Combine(dir, "err.crt");
            string key = Path.Combine(dir, "err.key");
            File.WriteAllBytes(pfx, cert.Export(X509ContentType.Pfx, "pw"));
            File.WriteAllText(crt, cert.ExportCertificatePem());
            File.WriteAllText(key, ec.ExportEncryptedPkcs8PrivateKeyPem("kpw", new PbeParameters(PbeEncryptionAlgorithm.Aes256Cbc, HashAlgorithmName.SHA256, 1000)));
            var options = new SubscriptionOptions { AutoReconnect = false };

            // Each bad URI parses but fails in Load, each with its own StatusCode.
            StatusCode LoadError(string uri) => Assert.Throws<CertificateLoadException>(() => CertificateUri.Parse(uri).Load(options)).ErrorCode;
            Assert.Equal(StatusCode.CertificateLoadFailed, LoadError(pfx + ";password=wrong"));
            Assert.Equal(StatusCode.KeyLoadFailed, LoadError(crt + ";key=" + key + ";password=wrong"));
            Assert.Equal(StatusCode.KeyFileNotFound, LoadError(crt + ";key=" + key + ".missing;password=kpw"));
            Assert.Equal(StatusCode.NotFound, LoadError(crt + ".missing"));
            // Called without options, Load refuses a certificate file that has no key.
            Assert.Equal(StatusCode.PrivateKeyMissing, Assert.Throws<CertificateLoadException>(() => CertificateUri.Parse(crt).Load()).ErrorCode);

            // certinfo turns the failure into a message and prints no chain, both for a wrong
            // password and for a parameter it does not allow.
            string wrong = CertInfo(pfx + ";password=wrong");
            Assert.Contains("password is invalid", wrong);
            Assert.DoesNotContain("Chain", wrong);
            string forbidden = CertInfo(pfx + ";password=pw;color=red");
            Assert.Contains("Not allowed parameter: color", forbidden);
            Assert.DoesNotContain("Chain", forbidden);
        });
    }
}
