/*
 * Converts RSA public keys between PublicKeyInfo and a little-endian public-key blob. Export turns
 * the key into RSAParameters, and BuildRsaPublicBlob writes the header, magic, bit length,
 * exponent and byte-reversed modulus. ImportPublicKey checks and reads that layout back, reverses
 * the numbers to big-endian, and re-encodes them as SubjectPublicKeyInfo.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

internal class FactoryActivator : IPublicKeyCodec
{
    public byte[] ExportPublicKeyBlob(PublicKeyInfo publicKeyInfo)
    {
        if (publicKeyInfo == null)
            throw new ArgumentNullException(nameof(publicKeyInfo));

        RSAParameters parameters = publicKeyInfo.ToRsaParameters();
        return BuildRsaPublicBlob(ref parameters);
    }

    /// <summary>
    /// Reads the legacy public-key blob written by ExportPublicKeyBlob: the 8-byte header, the
    /// RSA1 magic, bit length and 4-byte exponent, then the modulus, all little-endian.
    /// </summary>
    public PublicKeyInfo ImportPublicKey(byte[] data)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));
        // The 20 fixed bytes must be present; only the type byte and the magic at offset 8 are
        // checked.
        if (data.Length < 20 || data[0] != 6 || BitConverter.ToUInt32(data, 8) != 826364754)
            throw new CryptographicException("Invalid RSA public key blob.");

        // The modulus length comes from the bit length at offset 12; e.g. 2048 bits gives 256
        // bytes, so the blob must hold at least 276 bytes.
        int modulusLength = (int)(BitConverter.ToUInt32(data, 12) / 8);
        if (data.Length < 20 + modulusLength)
            throw new CryptographicException("Invalid RSA public key blob.");

        RSAParameters parameters = new RSAParameters();
        parameters.Exponent = ByteArrayHelper.CopyRange(data, 16, 4);
        // The blob stores both numbers little-endian, while RSAParameters holds them big-endian,
        // so each copy is reversed.
        Array.Reverse(parameters.Exponent);
        parameters.Modulus = ByteArrayHelper.CopyRange(data, 20, modulusLength);
        Array.Reverse(parameters.Modulus);
        RsaParametersNormalizer.Normalize(ref parameters);

        // Loading the parameters into a temporary RSA instance yields the SubjectPublicKeyInfo
        // encoding that the result wraps.
        using (RSA rsa = RSA.Create())
        {
            rsa.ImportParameters(parameters);
            return new PublicKeyInfo(rsa.ExportSubjectPublicKeyInfo());
        }
    }

    private byte[] BuildRsaPublicBlob(ref RSAParameters parameters)
    {
        RsaParametersNormalizer.Normalize(ref parameters);

        PacketWriter writer = new PacketWriter(new byte[Marshal.SizeOf<NCryptNative.RsaPublicKeyBlobHeader>() + parameters.Modulus.Length]);
        writer.WriteByte(6); // PUBLICKEYBLOB
        writer.WriteByte(2); // blob version
        writer.WriteUInt16(0); // reserved
        writer.WriteUInt32(41984); // CALG_RSA_KEYX
        writer.WriteUInt32(826364754); // "RSA1"

        int bitLength = parameters.Modulus.Length * 8;
        writer.WriteUInt32((uint)bitLength);

        // The exponent is right-aligned in four bytes and then reversed; e.g. 01 00 01 becomes 00
        // 01 00 01, then 01 00 01 00. An exponent longer than four bytes gives a negative index,
        // and Array.Copy throws.
        byte[] exponent = new byte[4];
        Array.Copy(parameters.Exponent, 0, exponent, exponent.Length - parameters.Exponent.Length, parameters.Exponent.Length);
        Array.Reverse(exponent, 0, exponent.Length);
        writer.WriteBytes(exponent);

        // The reversal works on a copy, so parameters.Modulus stays big-endian.
        byte[] modulus = ByteArrayHelper.CopyRange(parameters.Modulus, 0, parameters.Modulus.Length);
        Array.Reverse(modulus, 0, modulus.Length);
        writer.WriteBytes(modulus);

        return writer.ToArray();
    }
}
