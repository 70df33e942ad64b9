using System;
using System.IO;
using Rebex.Net;
using Rebex.Security.Certificates;
using Rebex.TlsProxy.Util;
using Xunit;
using static TempDirectories;

// Certificates made once with openssl (data/): a P-256 CA "Test Root CA" that issued an RSA 2048
// leaf and a P-256 leaf, an unrelated CA, and a leaf that names "Test Root CA" as issuer but was
// signed by another key; all valid 2025-01-01 to 2035-01-01. Loaded the way certinfo loads them:
// CertificateUri -> CertificateChain.
public class CertificateLoadingTests
{
    private static readonly SubscriptionOptions CertInfoOptions = new SubscriptionOptions { AutoReconnect = false, Persistent = true };

    private static string DataFile(string name)
    {
        return Path.Combine(AppContext.BaseDirectory, "data", name);
    }

    private static CertificateChain Load(string path)
    {
        return CertificateUri.Parse(path, CertInfoOptions).Load(CertInfoOptions);
    }

    [Theory]
    [InlineData("rsa.crt", "CN=rsa.test, O=Test Org, C=CZ", "rsa.test|www.rsa.test|127.0.0.1", KeyAlgorithm.RSA, 2048)]
    [InlineData("rsa.der", "CN=rsa.test, O=Test Org, C=CZ", "rsa.test|www.rsa.test|127.0.0.1", KeyAlgorithm.RSA, 2048)]
    [InlineData("ec.crt", "CN=ec.test, O=Test Org", "ec.test|10.0.0.1", KeyAlgorithm.ECDsa, 256)]
    [InlineData("ec.der", "CN=ec.test, O=Test Org", "ec.test|10.0.0.1", KeyAlgorithm.ECDsa, 256)]
    public void OpensslCertificatesLoadWithTheirNamesDatesAndKey(string file, string subject, string altNames, KeyAlgorithm algorithm, int bits)
    {
        using CertificateChain chain = Load(DataFile(file));
        Assert.Equal(1, chain.Count);
        CertificateInfo cert = chain.LeafCertificate;
        Assert.Equal(subject, cert.GetSubject().ToString());
        Assert.Equal("CN=Test Root CA, O=Test Org", cert.GetIssuer().ToString());
        Assert.Equal(subject.Substring(3, subject.IndexOf(',') - 3), cert.GetCommonName());
        Assert.False(cert.SelfSigned);
        Assert.Equal(new DateTime(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc), cert.GetValidFrom().ToUniversalTime());
        Assert.Equal(new DateTime(2035, 1, 1, 0, 0, 0, DateTimeKind.Utc), cert.GetValidTo().ToUniversalTime());
        Assert.Equal(altNames.Split('|'), cert.GetSubjectAlternativeNames());
        Assert.Equal(algorithm, cert.KeyAlgorithm);
        Assert.Equal(bits, cert.GetKeyBitCount());
        Assert.False(cert.HasPrivateKey());
    }

    [Fact]
    public void ChainWithWrongIssuerIsRefused()
    {
        InTempDir(dir =>
        {
            string Bundle(string name, params string[] files)
            {
                string path = Path.Combine(dir, name);
                foreach (string f in files)
                    File.AppendAllText(path, File.ReadAllText(DataFile(f)));
                return path;
            }

            const ExtensionFlags noRevocation = ExtensionFlags.SkipRevocationCheck;
            var validator = new RuleBasedCertificateValidator(null, CertValidationOptions.SkipRevocationCheck);

            // The right chain is ordered leaf first, with the CA on top; it fails only because the
            // test CA is not a trusted root, and passes once unknown CAs are allowed.
            using (CertificateChain good = Load(Bundle("good.crt", "ca.crt", "rsa.crt")))
            {
                Assert.Equal(2, good.Count);
                Assert.Equal("rsa.test", good.LeafCertificate.GetCommonName());
                Assert.True(good.RootCertificate.SelfSigned);
                Assert.Equal(ValidationStatus.RootNotTrusted, good.Validate("www.rsa.test", noRevocation).Status);
                Assert.True(good.Validate("127.0.0.1", noRevocation | ExtensionFlags.AllowUnknownCa).IsValid);
                Assert.Equal(ValidationStatus.CnNotMatch, good.Validate("other.test", noRevocation | ExtensionFlags.AllowUnknownCa).Status);
                Assert.Equal(TlsCertificateAcceptance.UnknownAuthority, validator.Evaluate(null, "rsa.test", good));
            }

            // A leaf given with an unrelated CA: the CA is not its issuer, so the chain stops at the leaf.
            using (CertificateChain unrelated = Load(Bundle("unrelated.crt", "rsa.crt", "other-ca.crt")))
            {
                Assert.Equal(1, unrelated.Count);
                Assert.Equal(ValidationStatus.IncompleteChain, unrelated.Validate("rsa.test", noRevocation).Status);
                Assert.Equal(TlsCertificateAcceptance.UnknownAuthority, validator.Evaluate(null, "rsa.test", unrelated));
            }

            // A leaf that names the CA as issuer but was signed by another key: the CA is not taken as its issuer.
            using (CertificateChain forged = Load(Bundle("forged.crt", "forged.crt", "ca.crt")))
            {
                Assert.Equal(2, forged.Count);
                Assert.Equal(forged.LeafCertificate.GetIssuer(), forged.RootCertificate.GetSubject());
                Assert.Equal(ValidationStatus.IncompleteChain, forged.Validate("forged.test", noRevocation).Status);
                Assert.Equal(TlsCertificateAcceptance.UnknownAuthority, validator.Evaluate(null, "forged.test", forged));
            }
        });
    }
}
