using System;
using System.Security.Cryptography;
using System.Text;
using Rebex.Net.Tls13;
using Rebex.Security.Cryptography;
using Xunit;

// The cryptography façades the TLS engines and certgen compute through, checked against published
// vectors where one exists.
public class CryptoTests
{
    private static byte[] Hex(string hex) => Convert.FromHexString(hex);

    // RFC 5869 test case 1 (HKDF-SHA256), through the key schedule's Hkdf.
    [Fact]
    public void HkdfMatchesRfc5869TestCase1()
    {
        HkdfKey prk = Hkdf.Extract((ByteSegment<byte>)Hex("000102030405060708090a0b0c"), new HkdfSalt((ByteSegment<byte>)Hex("0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b")), 32, HashingAlgorithmId.SHA256);
        Assert.Equal(Hex("077709362c2e32df0ddc3f0dc47bba6390b6c73bb50f9c3122ec844ad7c2b3e5"), prk.Key.ToArray());

        OutputKeyingMaterial okm = Hkdf.Expand(prk, (ByteSegment<byte>)Hex("f0f1f2f3f4f5f6f7f8f9"), 32, 42, HashingAlgorithmId.SHA256);
        Assert.Equal(Hex("3cb25f25faacd57a90434f64d0362f2a2d2d0a90cf1a5a4c5db02d56ecc4c5bf34007208d5b887185865"), okm.KeyMaterial.ToArray());
    }

    // GCM specification test case 4 (AES-128, 12-byte nonce, associated data), sealed and opened by
    // the record ciphers the TLS 1.3 registry makes; a changed tag is refused.
    [Fact]
    public void AesGcmRecordCipherSealsAndOpensKnownVector()
    {
        byte[] key = Hex("feffe9928665731c6d6a8f9467308308");
        byte[] nonce = Hex("cafebabefacedbaddecaf888");
        byte[] aad = Hex("feedfacedeadbeeffeedfacedeadbeefabaddad2");
        byte[] plain = Hex("d9313225f88406e5a55909c5aff5269a86a7a9531534f7da2e4c303d8a318a721c3c0c95956809532fcf0e2449a6b525b16aedf5aa0de657ba637b39");
        byte[] expectedCipher = Hex("42831ec2217774244b7221b784d0d49ce3aa212f2c02a4e035c17e2329aca12e21d514b25466931c7d8f6a5aac84aa051ba30b396a0aac973d58e091");
        byte[] expectedTag = Hex("5bc94fbc3221a5db94fae95ae7121a47");

        using var registry = new AeadCipherSuiteRegistry();
        byte[] cipher = new byte[plain.Length];
        byte[] tag = new byte[16];
        using (AeadEncryptor3 encryptor = registry.CreateDefaultEncryptor(StandardCipherSuite.TlsAes128GcmSha256, new EncryptionKey((ByteSegment<byte>)key, new KeySize2(128))))
            encryptor.Encrypt(plain, cipher, nonce, tag, aad);
        Assert.Equal(expectedCipher, cipher);
        Assert.Equal(expectedTag, tag);

        using AeadDecryptor3 decryptor = registry.CreateDefaultDecryptor(StandardCipherSuite.TlsAes128GcmSha256, new CipherKey((ByteSegment<byte>)key, new KeySize2(128)));
        byte[] opened = new byte[cipher.Length];
        decryptor.Decrypt(cipher, opened, nonce, tag, aad);
        Assert.Equal(plain, opened);

        tag[0] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => decryptor.Decrypt(cipher, opened, nonce, tag, aad));
    }

    // Key agreement as the TLS 1.3 key shares run it: both sides of NIST P-256 ECDH and of X25519
    // reach one secret; the RFC 7748 section 6.1 keys give the published public keys and secret,
    // and an all-zero result (a low-order peer point) is refused.
    [Fact]
    public void KeyAgreementBothSidesAgreeAndX25519MatchesRfc7748()
    {
        foreach (string curve in new[] { "1.2.840.10045.3.1.7", "curve25519" })
        {
            using var alice = new AsymmetricKeyAlgorithm();
            using var bob = new AsymmetricKeyAlgorithm();
            alice.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, curve);
            bob.GenerateKey(AsymmetricKeyAlgorithmId.ECDH, curve);
            Assert.Equal(alice.GetSharedSecret(bob.GetRawPublicKey()), bob.GetSharedSecret(alice.GetRawPublicKey()));
        }

        const string x25519Pkcs8 = "302e020100300506032b656e04220420";
        using var a = new AsymmetricKeyAlgorithm();
        using var b = new AsymmetricKeyAlgorithm();
        a.ImportPkcs8PrivateKey(Hex(x25519Pkcs8 + "77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a"), null);
        b.ImportPkcs8PrivateKey(Hex(x25519Pkcs8 + "5dab087e624a8a4b79e17f8b83800ee66f3bb1292618b6fd1c2f8b27ff88e0eb"), null);
        Assert.Equal(Hex("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a"), a.GetRawPublicKey());
        Assert.Equal(Hex("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f"), b.GetRawPublicKey());
        byte[] shared = Hex("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742");
        Assert.Equal(shared, a.GetSharedSecret(b.GetRawPublicKey()));
        Assert.Equal(shared, b.GetSharedSecret(a.GetRawPublicKey()));
        Assert.Throws<CryptographicException>(() => a.GetSharedSecret(new byte[32]));
    }

    // Each key type certgen offers (RSA, ECDSA on NIST P-256 and brainpoolP256r1, Ed25519) signs a
    // message that verifies, and a changed message does not verify.
    [Fact]
    public void SignaturesOfEveryCertgenKeyTypeVerifyAndRefuseTamperedMessage()
    {
        byte[] message = Encoding.ASCII.GetBytes("signed message");
        byte[] tampered = Encoding.ASCII.GetBytes("signed messagf");
        var options = new SignatureOptions { HashAlgorithm = HashingAlgorithmId.SHA256 };
        foreach (var (algorithm, curve) in new[] {
            (AsymmetricKeyAlgorithmId.RSA, null),
            (AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7"),
            (AsymmetricKeyAlgorithmId.ECDsa, "1.3.36.3.3.2.8.1.1.7"),
            (AsymmetricKeyAlgorithmId.EdDsa, "1.3.101.112") })
        {
            using var key = new AsymmetricKeyAlgorithm();
            if (curve == null)
                key.GenerateKey(algorithm, 2048);
            else
                key.GenerateKey(algorithm, curve);
            byte[] signature = key.SignMessage(message, options);
            Assert.True(key.VerifyMessage(message, signature, options), algorithm + " " + curve);
            Assert.False(key.VerifyMessage(tampered, signature, options), algorithm + " " + curve);
        }

        // About one ECDSA signature in 256 has an r or s with a leading zero byte; its DER form (as
        // TLS and certificates carry it) drops that byte, and the signature still verifies.
        var der = new SignatureOptions { HashAlgorithm = HashingAlgorithmId.SHA256, Format = SignatureFormat.Asn1 };
        using (var ec = new AsymmetricKeyAlgorithm())
        {
            ec.GenerateKey(AsymmetricKeyAlgorithmId.ECDsa, "1.2.840.10045.3.1.7");
            for (int i = 0; i < 3000; i++)
            {
                byte[] counted = BitConverter.GetBytes(i);
                Assert.True(ec.VerifyMessage(counted, ec.SignMessage(counted, der), der));
            }
        }

        // RFC 8032 section 7.1, test 1 (empty message).
        using var ed = new AsymmetricKeyAlgorithm();
        ed.ImportPkcs8PrivateKey(Hex("302e020100300506032b657004220420" + "9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60"), null);
        Assert.Equal(Hex("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a"), ed.GetRawPublicKey());
        Assert.Equal(Hex("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b"), ed.SignMessage(Array.Empty<byte>()));
    }
}
