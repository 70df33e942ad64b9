/*
 * Hands RSA algorithm objects to Rebex: TryGetRsaProvider accepts only RSA names with key sizes
 * from 512 to 4096 in steps of 64, and CreateFromPublicKey builds the object from an RSA public
 * key.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.Versioning;

using Rebex.Security.Cryptography;

[SupportedOSPlatform("windows")]
internal partial class RsaProvider : Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithmProvider
{
    /// <summary>
    /// Private, so instances come only from TryGetRsaProvider.
    /// </summary>
    private RsaProvider()
    {
    }

    public static Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithmProvider TryGetRsaProvider(string name)
    {
        AsymmetricKeyAlgorithmId aid;
        int key_size;

        if (!Algorithms.TryGetAlgorithmInfo(name, out aid, out key_size))
            return null;

        switch (aid)
        {
            case AsymmetricKeyAlgorithmId.RSA:
                // Masking with 63 keeps the low six bits, so any size not divisible by 64 is
                // rejected; e.g. 1000 & 63 = 40.
                if ((key_size & 63) != 0 || key_size < 512)
                    return null;
                if (key_size > 4096)
                    return null;
                return new RsaProvider();
        }
        return null;
    }

    public Rebex.Security.Cryptography.Interfaces.IAsymmetricAlgorithm CreateFromPublicKey(PublicKeyInfo publicKey)
    {
        if (publicKey == null)
            throw new ArgumentNullException("publicKey");

        var aid = publicKey.KeyAlgorithm.ToAsymmetricKeyAlgorithmId();
        // Non-RSA keys throw rather than return null.
        if (aid != AsymmetricKeyAlgorithmId.RSA)
            throw new CryptographicException("Unsupported key algorithm.");

        return AlgorithmFactory.CreateRsaFromPublicKey(publicKey);
    }

}
