/// <summary>
/// Builds a self-signed server certificate and a new private key from a subject string, a key
/// algorithm, a key size, a signature hash, a validity in months and a comma-separated list of
/// names. GenerateCertificate first parses the subject through SubjectDN and checks the validity
/// period. It then picks a key size or named curve for the chosen algorithm, fills in defaults
/// where 0 or a default hash was passed, and generates the key with Rebex. The key is handed back
/// through the out parameter and also attached to the returned certificate, which is signed by that
/// same key. Invalid input raises a NotSupportedException passed through
/// ExceptionExtensions.LogAndTrack before it is thrown.
/// </summary>
static class CertificateFactory
{
    const string NistP256Oid = "1.2.840.10045.3.1.7";
    const string NistP384Oid = "1.3.132.0.34";
    const string NistP521Oid = "1.3.132.0.35";
    const string BrainpoolP256Oid = "1.3.36.3.3.2.8.1.1.7";
    const string BrainpoolP384Oid = "1.3.36.3.3.2.8.1.1.11";
    const string BrainpoolP512Oid = "1.3.36.3.3.2.8.1.1.13";
    const string Ed25519Oid = "1.3.101.112";

    /// <summary>
    /// A keySize of 0 asks for the per-algorithm default size, and serverNames may be null to leave
    /// out subject alternative names.
    /// </summary>
    public static CertificateInfo GenerateCertificate(string subject, Priority keyAlg, int keySize, Rebex.Security.Cryptography.HashingAlgorithmId hash, int validMonths, string? serverNames, out AsymmetricPrivateKey privateKey)
    {
        DistinguishedName subjectDN = SubjectDN(subject);

        CertificateInfo bag;

        // Zero or negative months are rejected outright; no default validity is substituted.
        if (validMonths < 1)
        {
            throw ExceptionExtensions.LogAndTrack(new System.NotSupportedException(new System.Text.StringBuilder().Append("Invalid months - must be positive number: ").Append(validMonths).Append(".").ToString()));
        }

        // Values above 1200 months are capped rather than rejected, so 1500 becomes 1200.
        if (validMonths > 1200)
        {
            validMonths = 1200;
        }

        var sans = new System.Collections.Generic.List<string>();

        if (serverNames is not null)
        {
            // Names are split on commas and trimmed, and empty pieces are dropped, so "alpha,
            // ,beta," yields two entries; duplicates are kept as given.
            foreach (string serverName in serverNames.Split(','))
            {
                string dns = serverName.Trim();
                if (dns.Length > 0)
                {
                    sans.Add(dns);
                }
            }
        }

        switch (keyAlg)
        {
            case Priority.Rsa2:
                // Only the six listed sizes pass. Sizes below 2048 or above 4096 are accepted but
                // logged as warnings, and 0 selects 4096.
                switch (keySize)
                {
                    case 512 or 1024:
                        Serilog.Log.Warning("Key size lower than 2048 is insecure - consider using higher key size, such as 4096.");
                        break;
                    case 2048 or 4096:
                        break;
                    case 8192 or 16384:
                        Serilog.Log.Warning("Generating key with key size higher than usual can take up to several minutes.");
                        break;
                    case 0:
                        keySize = 4096;
                        break;
                    default:
                        throw ExceptionExtensions.LogAndTrack(new System.NotSupportedException("Invalid key size - RSA keys only accept the following key sizes: 512, 1024, 2048, 4096, 8192, 16384 bits."));
                }

                // In the RSA branch a default hash becomes SHA256 before it reaches the builder.
                if (hash == default(Rebex.Security.Cryptography.HashingAlgorithmId))
                {
                    hash = Rebex.Security.Cryptography.HashingAlgorithmId.SHA256;
                }

                // The generator is disposed right after GetPrivateKey, so only the extracted key
                // outlives this block.
                using (Rebex.Security.Cryptography.AsymmetricKeyAlgorithm w = new())
                {
                    w.GenerateKey(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.RSA, keySize);

                    privateKey = w.GetPrivateKey();
                }

                break;
            case Priority.Ecdsa:
            case Priority.EcdsaBrainpool:
                string ecdsaKeySize;

                // The size picks a named curve OID, and one switch serves both curve families with
                // 0 meaning 256. For example, keySize 384 with EcdsaBrainpool gives
                // BrainpoolP384Oid.
                switch (keySize)
                {
                    case 0 or 256:
                        ecdsaKeySize = (keyAlg == Priority.Ecdsa) ? NistP256Oid : BrainpoolP256Oid;
                        break;
                    case 384:
                        ecdsaKeySize = (keyAlg == Priority.Ecdsa) ? NistP384Oid : BrainpoolP384Oid;
                        break;
                    case 521:
                        ecdsaKeySize = (keyAlg == Priority.Ecdsa) ? NistP521Oid : BrainpoolP512Oid;
                        break;
                    default:
                        throw ExceptionExtensions.LogAndTrack(new System.NotSupportedException("Invalid key size - ECDSA keys only accept the following key sizes: 256, 384, 521 bits."));
                }

                // Only MD5 is refused here; any other value, including the default, goes to the
                // builder unchanged.
                if (hash == Rebex.Security.Cryptography.HashingAlgorithmId.MD5)
                {
                    throw ExceptionExtensions.LogAndTrack(new System.NotSupportedException("Invalid hash algorithm - ECDSA keys cannot be used with MD-5 hashing algorithm."));
                }

                using (Rebex.Security.Cryptography.AsymmetricKeyAlgorithm w = new())
                {
                    w.GenerateKey(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.ECDsa, ecdsaKeySize);

                    privateKey = w.GetPrivateKey();
                }

                break;
            case Priority.Ed25519:

                // ecdsaKeySize is reused to hold the Ed25519 OID, and 0 and 256 are the only sizes
                // accepted.
                switch (keySize)
                {
                    case 0 or 256:
                        ecdsaKeySize = Ed25519Oid;
                        break;
                    default:
                        throw ExceptionExtensions.LogAndTrack(new System.NotSupportedException("Invalid key size - Ed25519 keys only accept the following key sizes: 256 bits."));
                }

                // Only the default value or SHA512 gets through; any other hash throws.
                if (hash != default(Rebex.Security.Cryptography.HashingAlgorithmId) && hash != Rebex.Security.Cryptography.HashingAlgorithmId.SHA512)
                {
                    throw ExceptionExtensions.LogAndTrack(new System.NotSupportedException("Invalid hash algorithm - Ed25519 keys can be used with SHA-512 hashing algorithm only."));
                }

                using (Rebex.Security.Cryptography.AsymmetricKeyAlgorithm w = new())
                {
                    w.GenerateKey(Rebex.Security.Cryptography.AsymmetricKeyAlgorithmId.EdDsa, ecdsaKeySize);

                    privateKey = w.GetPrivateKey();
                }

                break;
            default:
                throw ExceptionExtensions.LogAndTrack(new System.NotSupportedException($"Invalid key algorithm ({keyAlg})."));
        }

        // Both bounds come from local DateTime.Now. NotAfter moves forward by calendar months, and
        // AddMonths clamps to the month end, so one month after a 31st lands on the 30th of a
        // 30-day month.
        CertificateBuilder properties = new()
        {
            Subject = subjectDN,

            SignatureHashAlgorithm = hash,

            // notBefore must be at least 24h in the past because clients don't always have accurate time.
            NotBefore = System.DateTime.Now.AddDays(-1),
            NotAfter = System.DateTime.Now.AddMonths(validMonths),
        };

        // The extension is added only when at least one non-empty name survived the parsing above.
        if (sans.Count > 0)
            properties.SubjectAlternativeNames(sans.ToArray());

        // The 16 bytes of a random GUID serve as the subject key identifier, so each generated
        // certificate gets a different one.
        properties.SubjectKeyIdentifier(System.Guid.NewGuid().ToByteArray());
        properties.ExtendedKeyUsage(new[] { "1.3.6.1.5.5.7.3.1" }); // Server Authentication
        properties.KeyUsage = CertificateUsageFlags.DigitalSignature2 | CertificateUsageFlags.KeyEncipherment | CertificateUsageFlags.DataEncipherment;

        // The certificate is signed with the key it certifies. The key is then also associated
        // with the returned certificate, besides being returned through the out parameter.
        bag = CertificateSigner.CreateSelfSigned(properties, privateKey);
        bag.AssociatePrivateKey(privateKey);

        return bag;
    }

    /// <summary>
    /// Any exception from parsing, whatever its type, is replaced by a NotSupportedException that
    /// names the subject, and the original is not kept as the inner exception.
    /// </summary>
    static DistinguishedName SubjectDN(string subject)
    {
        try
        {
            return new DistinguishedName(subject);
        }
        catch
        {
            throw ExceptionExtensions.LogAndTrack(new System.NotSupportedException(new System.Text.StringBuilder().Append("Invalid subject - cannot parse distinguished name: ").Append(subject).Append(".").ToString()));
        }
    }
}
